/*
 * Downloads one Yihaodian shop's goods into the online-goods table and reads online stock for
 * batches of outer ids. Download picks one of two paths. A full download pages through ordinary
 * products and serial products, then requests each serial product's children. A barcode download
 * maps the given barcodes to online ids and queries them in comma-separated batches of up to 100.
 * Both paths append rows to one table from the data layer, fill WebQuantity through the stock API
 * or the child response, and hand the table to SaveOnlineGoods. Every mapper logs the raw JSON and
 * rethrows, so one bad response fails the whole download.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using Kingshop.Entity;
using Kingshop.Dal;
using Kingshop.IApi;
using Kingshop.Api.Yihaodian;
using CommonExtend;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api
{
    public class GoodsYihaodian : IGoods
    {
        #region 属性|字段

        /// <summary>
        /// 1号店 API 客户端
        /// </summary>
        private readonly ApiClient _apiClient;

        /// <summary>
        /// 1号店 商铺实体类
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
        public GoodsYihaodian(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            // The client is built from the same shop entity whose KSCustomer_ID is written into
            // every row, so requests and saved rows belong to one shop.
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
                // A null barcode table selects the full download; otherwise only goods whose ids
                // are mapped from the given barcodes are fetched.
                DataTable dtOnlineGoods = GetOnlineGoods(dtBarcode);
                //保存数据
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
                    // The third argument is true only when dtBarcode is null, that is, on the
                    // full-download path.
                    _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, dtBarcode == null);
                    result.Code = 1;
                }
                else
                {
                    // An empty result is reported as a failure with code -1 and nothing is saved.
                    // This includes barcodes that map to no online ids.
                    result.Code = -1;
                    result.Msg = "未下载到任何商品信息";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the API, JSON parsing or saving end here. They are logged and
                // their message is returned, so callers get code -1 instead of an exception.
                result.Code = -1;
                result.Msg = ex.Message;
                Log.SaveLog("线上商品下载", ex);
            }
            return result;
        }
        #endregion

        #region 获取线上库存
        /// <summary>
        /// 获取线上库存
        /// </summary>
        /// <returns></returns>
        public IDictionary<string, int> GetOnlineQuantity(string outerIds)
        {

            IDictionary<string, int> keyValuePairList = new Dictionary<string, int>();
            string jsonStr = string.Empty;

            try
            {
                // outerIds is a comma-separated batch, as built by FillStockInfo with at most 100
                // ids.
                jsonStr = _apiClient.GetOnlineGoodsStocks(outerIds);
                var jsonObj = JsonConvert.DeserializeObject(jsonStr) as JObject;

                #region 判断响应状态
                if (jsonObj["response"] == null) { throw new Exception("不包含节点“response”"); }
                if (jsonObj["response"]["errorCount"] == null) { throw new Exception("不包含节点“response.errorCount”"); }
                // Unlike the goods search mappers, no prod_no_found error is tolerated here. Any
                // error count above zero fails the whole stock lookup.
                if (ConvertService.ConvertToInt(jsonObj["response"]["errorCount"].ToString()) > 0) { throw new Exception("将在售普通商品信息填充到表异常，errorCount大于零。"); }
                #endregion

                #region 验证是否存在数据
                if (jsonObj["response"]["totalCount"] == null) { throw new Exception("不包含节点“response.totalCount”"); }
                int total = ConvertService.ConvertToInt(jsonObj["response"]["totalCount"].ToString());
                // A totalCount of 0 returns the empty dictionary, so the rows for these ids keep
                // the WebQuantity their mapper set.
                if (total == 0) { return keyValuePairList; }
                if (jsonObj["response"]["pmStockList"] == null) { throw new Exception("不包含节点“response.pmStockList”"); }
                if (jsonObj["response"]["pmStockList"]["pmStock"] == null) { throw new Exception("不包含节点“response.pmStockList.pmStock”"); }
                #endregion

                JToken jToken = jsonObj["response"]["pmStockList"]["pmStock"];
                string outerId;
                int vs;
                foreach (var product in jToken)
                {
                    outerId = ConvertService.ConvertToString(product["outerId"]);
                    vs = ConvertService.ConvertToInt(ConvertService.ConvertToString(product["vs"]));

                    // Several stock entries can share one outerId, and their vs values are summed.
                    // For example, entries (A, 3) and (A, 5) give A = 8.
                    if (keyValuePairList.ContainsKey(outerId))
                    {
                        keyValuePairList[outerId] += vs;
                    }
                    else
                    {
                        keyValuePairList.Add(outerId, vs);
                    }
                }


            }
            catch (Exception ex)
            {
                // The raw response is logged before rethrowing, so the caller's whole download
                // fails rather than just this batch.
                Log.SaveLog("获取商品的线上数量", ex, jsonStr);
                throw;
            }

            return keyValuePairList;
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 获取线上商品
        /// </summary>
        /// <returns></returns>
        private DataTable GetOnlineGoods(DataTable dtBarcode)
        {
            // Null means a full download, which the parameterless overload handles by paging.
            if (dtBarcode == null) { return GetOnlineGoods(); }

            // Every mapper below adds rows to this one empty table with the online-goods columns
            // from the data layer.
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();

            //1.通过BarCode查询线上商品编码
            DataTable dtWebBarcodeNum = _dalKS2_OnlineGoods.GetWebBarcodeNumByBarcode(_ksCustomerEx.KSCustomer_ID, dtBarcode);

            #region 拼接例如："111010088703,111174494843,111174489916"

            StringBuilder sb = new StringBuilder();
            List<string> numIidList = new List<string>();
            // Ids are grouped into comma-separated strings of at most 100. With 250 rows, flushes
            // happen at i = 99, 199 and 249, giving batches of 100, 100 and 50. Zero mapped rows
            // yield no batches and no API calls.
            for (int i = 0; i < dtWebBarcodeNum.Rows.Count; i++)
            {
                if (sb.Length > 0) { sb.Append(","); }
                sb.Append(ConvertService.ConvertToString(dtWebBarcodeNum.Rows[i]["WebBarcodeNum"]));

                //凑够100条或者越界时记录一次
                if (i == dtWebBarcodeNum.Rows.Count - 1 || ((i + 1) % 100) == 0)
                {
                    numIidList.Add(sb.ToString());
                    // Setting Length to 0 empties the builder so the next batch starts fresh.
                    sb.Length = 0;
                }
            }
            #endregion

            #region 按numIid从线上获取商品
            string jsonStr;
            int total;

            #region 获取普通商品
            foreach (var numIid in numIidList)
            {
                #region 接口
                // Each batch is queried once for ordinary products. The total returned by the
                // mapper is not needed here, because the batches drive the loop, not pages.
                jsonStr = _apiClient.GetOnlineGoodsGeneral(numIid);
                #endregion
                #region 填充到商品列表
                MapGeneralToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, out total);
                #endregion
            }
            #endregion

            #region 获取系列商品的子产品
            foreach (var numIid in numIidList)
            {
                #region 接口
                // The same batches are then queried for serial child products. Passing false
                // leaves their WebQuantity at 0 here; it is filled below together with the
                // ordinary rows.
                jsonStr = _apiClient.GetSerialChildProducts(numIid);
                #endregion
                #region 填充到商品列表
                MapSerialChildToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, false);
                #endregion
            }
            #endregion

            #endregion

            #region 填充库存信息
            // Stock is filled only after both lookups, so child rows added above also get
            // WebQuantity from the stock API.
            if (dtOnlineGoods.Rows.Count > 0)
            {
                FillStockInfo(ref dtOnlineGoods);
            }
            #endregion

            return dtOnlineGoods;
        }

        /// <summary>
        /// 获取线上商品
        /// </summary>
        /// <returns></returns>
        private DataTable GetOnlineGoods()
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoods.GetOnlineGoodsEmpty();


            #region 获取普通商品
            int page = 1;
            // Pages hold 100 products and paging stops once page * 100 reaches totalCount. With a
            // total of 230, pages 1, 2 and 3 are requested; with a total of 0, a single call is
            // made.
            int everyPageNum = 100;
            int total;
            string jsonStr;
            while (true)
            {
                #region 接口
                jsonStr = _apiClient.GetOnlineGoodsGeneral(page, everyPageNum);
                #endregion
                #region 填充到商品列表
                MapGeneralToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, out total);
                #endregion

                if ((page * everyPageNum) >= total) { break; }

                page++;
            }
            #endregion

            #region 填充库存信息
            // FillStockInfo runs before serial children are added, so it covers ordinary products
            // only. Child rows get stock from their own response through isContainsStock = true
            // below.
            if (dtOnlineGoods.Rows.Count > 0)
            {
                FillStockInfo(ref dtOnlineGoods);
            }

            #endregion

            #region 获取系列商品的子产品

            #region 将系列商品信息填充到商品ID集合
            // The counters are reset to page through serial products with the same stop rule,
            // collecting only their productIds.
            page = 1;
            everyPageNum = 100;
            List<string> productIdList = new List<string>();
            while (true)
            {
                #region 接口
                jsonStr = _apiClient.GetOnlineGoodsSerial(page, everyPageNum);
                #endregion
                #region 填充到商品ID集合
                MapSerialToProductIdList(jsonStr, ref productIdList, out total);
                #endregion

                if ((page * everyPageNum) >= total) { break; }

                page++;
            }
            #endregion

            #region 将系列产品的子产品信息填充到表
            // One request per serial product id, and every child found is appended to the same
            // table.
            foreach (string productId in productIdList)
            {
                #region 接口
                jsonStr = _apiClient.GetSerialChildProduct(productId);
                #endregion
                #region 填充到表
                MapSerialChildToOnlineGoodsDataTable(jsonStr, ref dtOnlineGoods, true);
                #endregion
            }
            #endregion

            #endregion

            return dtOnlineGoods;
        }

        /// <summary>
        /// 填充库存信息
        /// </summary>
        /// <param name="dtOnlineGoods"></param>
        private void FillStockInfo(ref DataTable dtOnlineGoods)
        {
            // Batches the rows' non-empty WebBarcodeNum values, queries stock once per batch and
            // writes each summed quantity into WebQuantity.
            StringBuilder webBarcodeNumSB = new StringBuilder();
            List<string> webBarcodeNumList = new List<string>();
            string webBarcodeNum;
            for (int i = 0; i < dtOnlineGoods.Rows.Count; i++)
            {
                webBarcodeNum = ConvertService.ConvertToString(dtOnlineGoods.Rows[i]["WebBarcodeNum"]);
                // Empty ids are skipped but still count towards the 100-row boundary, so a batch
                // can hold fewer than 100 ids.
                if (!string.IsNullOrEmpty(webBarcodeNum))
                {
                    if (webBarcodeNumSB.Length > 0) { webBarcodeNumSB.Append(","); }
                    webBarcodeNumSB.Append(webBarcodeNum);
                }

                //凑够100条或者越界时记录一次
                if (i == dtOnlineGoods.Rows.Count - 1 || ((i + 1) % 100) == 0)
                {
                    // A boundary reached with only empty ids adds no batch, so this method never
                    // passes an empty id list to GetOnlineQuantity.
                    if (webBarcodeNumSB.Length > 0)
                    {
                        webBarcodeNumList.Add(webBarcodeNumSB.ToString());
                        webBarcodeNumSB.Length = 0;
                    }
                }
            }
            // Takes any ids still left in the builder after the loop.
            if (webBarcodeNumSB.Length > 0)
            {
                webBarcodeNumList.Add(webBarcodeNumSB.ToString());
                webBarcodeNumSB.Length = 0;
            }
            IDictionary<string, int> barcodeQuantityDict;
            foreach (string outerIds in webBarcodeNumList)
            {
                // Each batch's result is applied across the whole table. Rows whose id appears in
                // no result keep the WebQuantity of 0 set by the mapper.
                barcodeQuantityDict = GetOnlineQuantity(outerIds);
                foreach (DataRow row in dtOnlineGoods.Rows)
                {
                    webBarcodeNum = row["WebBarcodeNum"].ToString();
                    if (barcodeQuantityDict.ContainsKey(webBarcodeNum))
                    {
                        row["WebQuantity"] = barcodeQuantityDict[webBarcodeNum];
                    }
                }
            }
        }

        /// <summary>
        /// 将系列商品信息填充到商品ID集合
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="productIdList"></param>
        /// <param name="total"></param>
        private void MapSerialToProductIdList(string jsonStr, ref List<string> productIdList, out int total)
        {
            // Parses one page of serial product search results, appends the productIds to the list
            // and returns totalCount through total for the caller's paging.
            try
            {
                var jsonObj = JsonConvert.DeserializeObject(jsonStr) as JObject;

                #region 判断响应状态
                if (jsonObj["response"] == null) { throw new Exception("不包含节点“response”"); }
                if (jsonObj["response"]["errorCount"] == null) { throw new Exception("不包含节点“response.errorCount”"); }
                //prod_no_found 没有符合要求的商品：
                //1.商品public_code传入参数错误,系统无匹配商品程序返回该错误
                //2.code传入参数错误,系统无匹配商品程序返回该错误
                //3.page和rows传入参数错误或范围太大，搜索不到商品信息程序返回该错误
                if (ConvertService.ConvertToInt(jsonObj["response"]["errorCount"].ToString()) > 0 && !jsonStr.Contains("yhd.serial.products.search.prod_no_found")) { throw new Exception("将在售系列商品信息填充到商品ID集合，errorCount大于零。"); }
                #endregion

                #region 验证是否存在数据
                // A tolerated prod_no_found error still needs the totalCount node. When it reports
                // 0, nothing is added and the caller's paging stops.
                if (jsonObj["response"]["totalCount"] == null) { throw new Exception("不包含节点“response.totalCount”"); }
                total = ConvertService.ConvertToInt(jsonObj["response"]["totalCount"].ToString());
                if (total == 0) { return; }
                if (jsonObj["response"]["serialProductList"] == null) { throw new Exception("不包含节点“response.serialProductList”"); }
                if (jsonObj["response"]["serialProductList"]["serialProduct"] == null) { throw new Exception("不包含节点“response.serialProductList.serialProduct”"); }
                #endregion

                JToken jToken = jsonObj["response"]["serialProductList"]["serialProduct"];
                string productId;
                foreach (var product in jToken)
                {
                    productId = ConvertService.ConvertToString(product["productId"]);
                    // Entries without a productId are skipped, so no child request is made for
                    // them.
                    if (string.IsNullOrEmpty(productId)) { continue; }
                    productIdList.Add(productId);
                }


            }
            catch (Exception ex)
            {
                // The raw response goes into the log, then the exception ends the whole download.
                Log.SaveLog("将在售系列商品信息填充到商品ID集合", ex, jsonStr);
                throw;
            }
        }

        /// <summary>
        /// 将普通商品信息填充到商品列表
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="dtOnlineGoods"></param>
        /// <param name="total"></param>
        private void MapGeneralToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, out int total)
        {
            // Parses one ordinary-product search response, appends one row per product and returns
            // totalCount through total for paging.
            try
            {
                var jsonObj = JsonConvert.DeserializeObject(jsonStr) as JObject;

                #region 判断响应状态
                if (jsonObj["response"] == null) { throw new Exception("不包含节点“response”"); }
                if (jsonObj["response"]["errorCount"] == null) { throw new Exception("不包含节点“response.errorCount”"); }
                //prod_no_found 没有符合要求的商品：
                //1.商品public_code传入参数错误,系统无匹配商品程序返回该错误
                //2.code传入参数错误,系统无匹配商品程序返回该错误
                //3.page和rows传入参数错误或范围太大，搜索不到商品信息程序返回该错误
                if (ConvertService.ConvertToInt(jsonObj["response"]["errorCount"].ToString()) > 0 && !jsonStr.Contains("yhd.general.products.search.prod_no_found")) { throw new Exception("将在售普通商品信息填充到表异常，errorCount大于零。"); }
                #endregion

                #region 验证是否存在数据
                if (jsonObj["response"]["totalCount"] == null) { throw new Exception("不包含节点“response.totalCount”"); }
                // The prod_no_found check above lets an empty search through. With totalCount 0,
                // no rows are added and the paging loop ends.
                total = ConvertService.ConvertToInt(jsonObj["response"]["totalCount"].ToString());
                if (total == 0) { return; }

                if (jsonObj["response"]["productList"] == null) { throw new Exception("不包含节点“response.productList”"); }
                if (jsonObj["response"]["productList"]["product"] == null) { throw new Exception("不包含节点“response.productList.product”"); }
                #endregion

                JToken jToken = jsonObj["response"]["productList"]["product"];
                foreach (JToken gl in jToken)
                {
                    DataRow newRow = dtOnlineGoods.NewRow();
                    newRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    // Fields the response does not supply get empty, zero or DBNull values.
                    // WebQuantity 0 is a placeholder until FillStockInfo runs.
                    newRow["WebGoods_No"] = string.Empty;
                    newRow["WebGoods_Name"] = ConvertService.ConvertToString(gl["productCname"]);
                    newRow["Heavy"] = 0;
                    newRow["Price"] = 0;
                    newRow["ListTime"] = DBNull.Value;
                    newRow["WebGoodsNum"] = ConvertService.ConvertToString(gl["productCode"]);
                    newRow["WebBarcodeNum"] = ConvertService.ConvertToString(gl["outerId"]);
                    // Barcode copies outerId, the same value FillStockInfo uses to match stock
                    // results.
                    newRow["Barcode"] = newRow["WebBarcodeNum"];
                    newRow["WebQuantity"] = 0;

                    // canSale "1" marks the product onsale with CanAutoOnSale false. Any other
                    // value gives instock with CanAutoOnSale true.
                    if (ConvertService.ConvertToString(gl["canSale"]) == "1")
                    {
                        newRow["GoodsStatus"] = "onsale";
                        newRow["CanAutoOnSale"] = false;
                    }
                    else
                    {
                        newRow["GoodsStatus"] = "instock";
                        newRow["CanAutoOnSale"] = true;
                    }

                    dtOnlineGoods.Rows.Add(newRow);
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("将在售普通商品信息填充到表", ex, jsonStr);
                throw;
            }
        }

        /// <summary>
        /// 将系列产品的子产品信息填充到表
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="dtOnlineGoods"></param>
        /// <param name="isContainsStock">是否包含库存信息</param>
        private void MapSerialChildToOnlineGoodsDataTable(string jsonStr, ref DataTable dtOnlineGoods, bool isContainsStock)
        {
            try
            {
                // Parses one serial-child response into rows built the same way as ordinary
                // products, and can also take stock from the response itself.
                var jsonObj = JsonConvert.DeserializeObject(jsonStr) as JObject;

                #region 判断响应状态
                if (jsonObj["response"] == null) { throw new Exception("不包含节点“response”"); }
                if (jsonObj["response"]["errorCount"] == null) { throw new Exception("不包含节点“response.errorCount”"); }
                // Any response text containing prod_no_found is tolerated here, not only one
                // search's specific error code as in the other mappers.
                if (ConvertService.ConvertToInt(jsonObj["response"]["errorCount"].ToString()) > 0 && !jsonStr.Contains("prod_no_found")) { throw new Exception("将在售系列产品的子产品信息填充到表异常，errorCount大于零。"); }//没有符合要求的商品  
                #endregion

                #region 验证是否存在数据
                if (jsonObj["response"]["totalCount"] == null) { throw new Exception("不包含节点“response.totalCount”"); }
                int total = ConvertService.ConvertToInt(jsonObj["response"]["totalCount"].ToString());
                if (total == 0) { return; }
                if (jsonObj["response"]["serialChildProdList"] == null) { throw new Exception("不包含节点“response.serialChildProdList”"); }
                if (jsonObj["response"]["serialChildProdList"]["serialChildProd"] == null) { throw new Exception("不包含节点“response.serialChildProdList.serialChildProd”"); }
                #endregion

                JToken jToken = jsonObj["response"]["serialChildProdList"]["serialChildProd"];
                foreach (JToken gl in jToken)
                {
                    DataRow newRow = dtOnlineGoods.NewRow();
                    newRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    newRow["WebGoods_No"] = string.Empty;
                    newRow["WebGoods_Name"] = ConvertService.ConvertToString(gl["productCname"]);
                    newRow["Heavy"] = 0;
                    newRow["Price"] = 0;
                    newRow["ListTime"] = DBNull.Value;
                    newRow["WebGoodsNum"] = ConvertService.ConvertToString(gl["productCode"]);
                    newRow["WebBarcodeNum"] = ConvertService.ConvertToString(gl["outerId"]);
                    newRow["Barcode"] = newRow["WebBarcodeNum"];
                    newRow["WebQuantity"] = 0;

                    if (ConvertService.ConvertToString(gl["canSale"]) == "1")
                    {
                        newRow["GoodsStatus"] = "onsale";
                        newRow["CanAutoOnSale"] = false;
                    }
                    else
                    {
                        newRow["GoodsStatus"] = "instock";
                        newRow["CanAutoOnSale"] = true;
                    }

                    // The flag is true only on the full-download path. There, these rows are added
                    // after the table-wide FillStockInfo and would otherwise keep WebQuantity 0.
                    if (isContainsStock)
                    {
                        FillStockInfo(gl, ref newRow);
                    }

                    dtOnlineGoods.Rows.Add(newRow);
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("将在售系列产品的子产品信息填充到表", ex, jsonStr);
                throw;
            }
        }

        /// <summary>
        /// 填充库存信息
        /// </summary>
        /// <param name="jtGoods"></param>
        /// <param name="row"></param>
        private void FillStockInfo(JToken jtGoods, ref DataRow row)
        {
            // Sums vs over the product's pmStockInfo entries; for example, 2 and 7 give 9. Without
            // the list, the row keeps WebQuantity 0.
            if (jtGoods["allWareHouseStocList"] == null || jtGoods["allWareHouseStocList"]["pmStockInfo"] == null) { return; }

            int WebQuantity = 0;
            foreach (var pm in jtGoods["allWareHouseStocList"]["pmStockInfo"])
            {
                WebQuantity += ConvertService.ConvertToInt(ConvertService.ConvertToString(pm["vs"]));
            }

            row["WebQuantity"] = WebQuantity;
        }
        #endregion
    }
}
