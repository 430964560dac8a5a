/*
 * Downloads one Yougou shop's goods from the inventory query into the online-goods table. With no
 * barcode table, the query is paged with an empty product number. With one, each NumId found for
 * the barcodes is queried as its own single-item page. Both download paths send every response
 * through one mapper, which checks code 200, reads total_count and turns each item into a row with
 * price, stock and status. GetOnlineQuantity uses the same query to read one item's stock.
 */
using System;
using System.Data;
using Kingshop.Entity;
using Kingshop.Dal;
using Kingshop.IApi;
using Kingshop.Api.Yougou;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommonExtend;

namespace Kingshop.Api
{
    public class GoodsYougou : IGoods
    {
        #region 属性|字段

        /// <summary>
        /// 优购网 API 客户端
        /// </summary>
        private readonly ApiClient _apiClient;

        /// <summary>
        /// 优购网 商铺实体类
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;

        /// <summary>
        /// 线上商品数据访问对象
        /// </summary>
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        #endregion

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ksCustomerEx">店铺序列化对象</param>
        public GoodsYougou(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        #endregion

        #region 下载
        /// <summary>
        /// 下载商品
        /// </summary>
        /// <returns></returns>
        public ApiResult Download(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            try
            {
                // A null dtBarcode takes the paged full query, and the same null check sets the
                // flag passed to SaveOnlineGoods.
                DataTable dtOnlineGoods = GetOnlineGoods(dtBarcode);
                //保存数据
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
        #endregion

        #region 私有方法
        /// <summary>
        /// 获取线上商品
        /// </summary>
        /// <returns></returns>
        private DataTable GetOnlineGoods(DataTable dtBarcode)
        {
            //没传条形码则取全部
            if (dtBarcode == null) { return GetOnlineGoods(string.Empty); }

            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            DataTable dtNumId = _dalKS2_OnlineGoods.GetNumIdByBarcode(_ksCustomerEx.KSCustomer_ID, dtBarcode);//查询商品编号
            string jsonStr;
            int total;


            // One request per NumId with page 1 and size 1, so at most the first matching item is
            // added per id. The total returned here is not used.
            foreach (DataRow row in dtNumId.Rows)
            {
                jsonStr = _apiClient.GetOnlineGoods(1, 1, ConvertService.ConvertToString(row["NumId"]));
                MapProductToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, out total);
            }

            return dtOnlineGoods;
        }

        /// <summary>
        /// 获取线上商品
        /// </summary>
        /// <returns></returns>
        private DataTable GetOnlineGoods(string productNo)
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
            int page = 1;
            // Pages hold 50 items and paging stops once page * 50 reaches total_count. A total of
            // 120 needs pages 1 to 3; a total of 0 needs one call.
            int everyPageNum = 50;
            while (true)
            {
                #region 接口
                int total;
                string jsonStr = _apiClient.GetOnlineGoods(page, everyPageNum, productNo);
                #endregion

                #region 映射到datatable
                MapProductToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, out total);
                #endregion

                if ((page * everyPageNum) >= total) { break; }

                page++;
            }

            return dtOnlineGoods;
        }

        /// <summary>
        /// 获取线上数量
        /// </summary>
        /// <param name="webGoodsNum"></param>
        /// <returns></returns>
        public int GetOnlineQuantity(string webGoodsNum)
        {
            int WebQuantity = 0;

            // The request is made before the try, so failures in it reach the caller without this
            // method's log entry.
            string jsonStr = _apiClient.GetOnlineGoods(1, 1, webGoodsNum);

            try
            {
                var jsonObj = JsonConvert.DeserializeObject(jsonStr) as JObject;

                //操作成功
                JToken jToken = jsonObj["yougou_inventory_query_response"];
                if (jToken["code"] == null || jToken["code"].ToString() != "200") { throw new Exception(ConvertService.ConvertToString(jToken["message"])); }

                int total = ConvertService.ConvertToInt(jToken["total_count"].ToString());
                if (total == 0) { return WebQuantity; }

                if (jToken["items"] == null) { throw new Exception("不包含节点“yougou_inventory_query_response.items”"); }

                // Only the first item's total_stock_quantity is read, because the loop breaks
                // after it. A non-integer value throws from int.Parse and is logged and rethrown.
                foreach (JToken gl in jToken["items"])
                {
                    WebQuantity = int.Parse(ConvertService.ConvertToString(gl["total_stock_quantity"]));
                    break;
                }
                return WebQuantity;
            }
            catch (Exception ex)
            {
                Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }

        }

        /// <summary>
        /// 映射线上商品信息
        /// </summary>
        /// <param name="jsonStr"></param>
        private void MapProductToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, out int total)
        {
            try
            {
                var jsonObj = JsonConvert.DeserializeObject(jsonStr) as JObject;

                //操作成功
                JToken jToken = jsonObj["yougou_inventory_query_response"];
                // Any code other than "200", including a missing code, throws with the response's
                // message as the exception text.
                if (jToken["code"] == null || jToken["code"].ToString() != "200") { throw new Exception(ConvertService.ConvertToString(jToken["message"])); }


                //商品数量为空时返回
                total = ConvertService.ConvertToInt(jToken["total_count"].ToString());
                // total is set before the early return, so the caller's paging loop can stop on an
                // empty result.
                if (total == 0) { return; }

                if (jToken["items"] == null) { throw new Exception("不包含节点“yougou_inventory_query_response.items”"); }


                foreach (JToken gl in jToken["items"])
                {
                    DataRow newRow = dtOnlineGoods.NewRow();
                    newRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    newRow["WebGoods_No"] = ConvertService.ConvertToString(gl["product_no"]);
                    newRow["WebGoods_Name"] = ConvertService.ConvertToString(gl["commodity_name"]);
                    newRow["Heavy"] = 0;
                    newRow["WebGoodsNum"] = ConvertService.ConvertToString(gl["product_no"]);
                    // Barcode comes from third_party_code, while WebGoodsNum and WebBarcodeNum
                    // both hold product_no.
                    newRow["BarCode"] = ConvertService.ConvertToString(gl["third_party_code"]);
                    newRow["WebBarcodeNum"] = ConvertService.ConvertToString(gl["product_no"]);
                    newRow["WebQuantity"] = ConvertService.ConvertToString(gl["total_stock_quantity"]);
                    newRow["Price"] = ConvertService.ConvertToString(gl["sale_price"]);
                    // Only the status name 在售 maps to onsale; every other status becomes instock.
                    // CanAutoOnSale is 0 for every row this mapper builds.
                    newRow["GoodsStatus"] = ConvertService.ConvertToString(gl["commodity_status_name"]) == "在售" ? "onsale" : "instock";
                    newRow["CanAutoOnSale"] = 0;
                    newRow["ListTime"] = ConvertService.ConvertToString(gl["modified"]);

                    dtOnlineGoods.Rows.Add(newRow);
                }
            }
            catch (Exception ex)
            {
                // The raw response is logged and the exception rethrown, so Download reports the
                // failure with code -1.
                Log.SaveLog("商品信息转换", ex, jsonStr);
                throw;
            }
        }
        #endregion
    }
}
