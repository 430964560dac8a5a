/*
 * Pushes local stock counts for one shop to the Mogujie marketplace and keeps the local
 * online-goods records in step with what was sent. Upload refreshes the token and calls
 * UploadStock, which downloads related orders, reads local stock and picks the SKUs whose quantity
 * differs from the chosen comparison value. UploadStock then delists products with no stock on any
 * SKU and sends each remaining SKU's quantity through the API client. SKUs the API accepts collect
 * in a table passed by ref, which Upload writes back before it optionally relists products that
 * have stock again. Each per-item API call saves its own stock log in a finally block, and Upload
 * saves the whole run's text log once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingshop.Api.Mogujie;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using System.Data;
using Kingshop.Dal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommonExtend;
using Newtonsoft.Json.Serialization;

namespace Kingshop.Api
{
    public class StockMogujie : Stock, Kingshop.IApi.IStock
    {
        /// <summary>
        /// Built once per instance from the customer passed to the constructor, so every call in
        /// this class talks to that one shop's account.
        /// </summary>
        private readonly ApiClient _apiClient = null;

        public StockMogujie(KSCustomerEx ksCustomerEx) : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// Returns Code 1 when the whole run completes and Code -1 with the exception message
        /// otherwise. Any exception from a step is caught here, so later steps are skipped but the
        /// log is still saved.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            // Collects the SKUs whose stock update the API accepted. UploadStock adds rows to it
            // on every pass, so its columns must match the four names UploadStock writes.
            DataTable dtZero = new DataTable();
            dtZero.Columns.Add("WebBarcodeNum");
            dtZero.Columns.Add("WebQuantity");
            dtZero.Columns.Add("LastSyncQuantity");
            dtZero.Columns.Add("Barcode");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]蘑菇街平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                // The token is refreshed before any API call, since every later step in the run
                // goes through the API client.
                MogujieEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID,_ksCustomerEx);
                DataTable dtExceptionBarcode = UploadStock(ref dtZero, ref sb, dtBarcode);
                // Allows at most three extra passes while UploadStock returns rows. Each pass
                // first writes those rows' web quantities locally and then retries only those
                // rows.
                int i = 3;
                while (dtExceptionBarcode.Rows.Count > 0 && i > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtExceptionBarcode.Rows.Count.ToString()));
                    int retVal = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtExceptionBarcode);
                    dtExceptionBarcode = UploadStock(ref dtZero, ref sb, dtExceptionBarcode);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtExceptionBarcode.Rows.Count.ToString()));
                    i--;
                }
                // Whatever remains after the retries is only listed in the run log; no further
                // attempt is made in this run.
                if (dtExceptionBarcode.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow r in dtExceptionBarcode.Rows)
                    {
                        sb.Append(r["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }
                // Writes the accepted quantities back to the local online-goods records, so the
                // next run compares against what was actually sent.
                if (dtZero.Rows.Count > 0)
                {
                    int retVal = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtZero);
                }
                if (dtZero.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));
                    DataSet dsOptions = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                    // Auto relisting runs only when both option tables have rows and the first row
                    // of the second table has AutoOnSale set. Otherwise the else branch just logs
                    // that no relisting is needed.
                    if (dsOptions.Tables[0].Rows.Count > 0 && dsOptions.Tables[1].Rows.Count > 0 && ConvertService.ConvertToBool(dsOptions.Tables[1].Rows[0]["AutoOnSale"]))
                    {
                        // Candidates are looked up from the accepted SKUs in dtZero, so a product
                        // can be relisted only if one of its SKUs was updated in this run.
                        DataTable dtAutoOnSale = _dalKS2_OnlineGoods.GetWebGoodsNumInStock(_ksCustomerEx.KSCustomer_ID, dtZero);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtAutoOnSale.Rows.Count.ToString()));
                        if (dtAutoOnSale.Rows.Count > 0)
                        {
                            DataTable dtIsAutoSucceedDataTable = AutoOnSale(dtAutoOnSale);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个", Utils.DateTimeNowString(), dtIsAutoSucceedDataTable.Rows.Count.ToString()));
                            // Only barcodes that the API listed successfully are passed on, so the
                            // local status changes just for those.
                            int retVal = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dtIsAutoSucceedDataTable);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }
                }

                // The last-sync time is saved only on the success path; a run that throws leaves
                // the previous time in place.
                Kingshop.Dal.KS2_Options dalOptions = new Dal.KS2_Options();
                dalOptions.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.StockSyncLastSyncTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                // The finally block saves the run log, including any exception text and stack
                // trace, whether the run succeeded or failed.
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                Log.SaveLog("线上库存同步", sb.ToString());
            }
            return result;
        }

        /// <summary>
        /// 自动上架
        /// </summary>
        /// <param name="dtAutoOnSale">达到值上架数据</param>
        /// <returns></returns>
        private DataTable AutoOnSale(DataTable dtAutoOnSale)
        {
            // The returned table holds only the Barcode column, matching what Upload passes to
            // UpdateGoodsStatus.
            DataTable dt = new DataTable();
            dt.Columns.Add("Barcode");
            foreach (DataRow r in dtAutoOnSale.Rows)
            {
                string barcode = ConvertService.ConvertToString(r["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(r["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(r["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(r["WebGoodsNum"]);
                int webQuantity = ConvertService.ConvertToInt(r["WebQuantity"]);
                // Rows with a web quantity of zero or less are skipped without an API call or a
                // log entry, so a product is not relisted with no stock.
                if (webQuantity <= 0)
                {
                    continue;
                }
                bool result = AutoOnSale(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webQuantity);
                if (result)
                {
                    DataRow drSucceed = dt.NewRow();
                    drSucceed["Barcode"] = barcode;
                    dt.Rows.Add(drSucceed);
                }
            }
            return dt;
        }

        /// <summary>
        /// 自动上架，并保存日志
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="barcode"></param>
        /// <param name="webGoods_Name"></param>
        /// <param name="webGoods_No"></param>
        /// <param name="webGoodsNum"></param>
        /// <param name="webQuantity"></param>
        /// <returns></returns>
        private bool AutoOnSale(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, int webQuantity)
        {
            // The log starts out as a success and is overwritten on either failure path. The
            // finally block saves it however the method exits, including the early returns.
            KS2_StockLog stockLog = new KS2_StockLog();
            stockLog.Barcode = barcode;
            stockLog.FailMessage = "自动上架成功!";
            stockLog.IsSuccess = true;
            stockLog.KSCustomer_ID = ksCustomer_ID;
            stockLog.LastUpdateTime = DateTime.Now;
            stockLog.OnlineQuantity = webQuantity;
            stockLog.SyncType = base.IsAutoUpdate ? "自动" : "手工";
            stockLog.WebGoods_Name = webGoods_Name;
            stockLog.WebGoods_No = webGoods_No;

            string json = string.Empty;
            try
            {
                // An error text from GetErrorMsg and any exception, including a failure to parse
                // the response, both count as failure and return false. Only an empty error text
                // returns true.
                json = _apiClient.ItemListing(webGoodsNum);
                string errorMsg = GetErrorMsg(json);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "自动上架失败，原因：" + errorMsg;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                stockLog.IsSuccess = false;
                stockLog.FailMessage = "自动上架失败，原因：" + ex.ToString();
                return false;
            }
            finally//记录日志
            {
                _dalKS2_StockLog.SaveStockLogAsync(stockLog);
            }
        }

        /// <summary>
        /// 同步商品库存
        /// </summary>
        /// <param name="dtUploadSucceed">同步成功的数据</param>
        /// <param name="sb">输出日志</param>
        /// <returns></returns>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            // Upload treats the rows of this returned table as the SKUs still to retry; its three
            // columns match what UpdateWebQuantity receives for those rows.
            DataTable dt = new DataTable();
            dt.Columns.Add("WebBarcodeNum");
            dt.Columns.Add("WebQuantity");
            dt.Columns.Add("Barcode");
            Tool tool = new Tool();
            // A negative result code from the order download aborts this pass by throwing, before
            // any stock is read or sent; Upload catches it and ends the run.
            ApiResult downLoadResult=tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (downLoadResult.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + downLoadResult.Msg);
            }
            DataTable dtSource = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtSource.Rows.Count.ToString()));
            KS2_Options dalOptions = new KS2_Options();

            //计算出库存比较方式(0-比较上一次更新；1-比较待发货数量)
            int uploadStockComparisonMode = ConvertService.ConvertToInt(dalOptions.GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, uploadStockComparisonMode));
            // In mode 1 the row's WebQuantity replaces LastSyncQuantity as the value compared; any
            // other mode value compares against LastSyncQuantity.
            List<DataRow> rows = new List<DataRow>();
            foreach (DataRow r in dtSource.Rows)
            {
                int quantity = ConvertService.ConvertToInt(r["Quantity"]);
                int lastSyncQuantity = ConvertService.ConvertToInt(r["LastSyncQuantity"]);
                if (uploadStockComparisonMode == 1)
                {
                    lastSyncQuantity = ConvertService.ConvertToInt(r["WebQuantity"]);
                }
                // Negative local stock is treated as zero before comparing. For example, Quantity
                // -2 with a last value of 0 is skipped as unchanged, while Quantity 7 with a last
                // value of 5 is kept for upload.
                if (quantity < 0)
                {
                    quantity = 0;
                }
                if (quantity == lastSyncQuantity)
                {
                    continue;
                }
                rows.Add(r);
            }
            //自动下架，库存为0的
            int delistingCount = ItemDelisting(ref rows);
            if (delistingCount > 0)
            {
                sb.AppendLine(string.Format("[{0}]自动下架{1}件宝贝：宝贝的数量为0，自动下架", Utils.DateTimeNowString(), delistingCount.ToString()));
            }
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), rows.Count.ToString()));
            int successCount = 0;
            foreach (DataRow r in rows)
            {
                string barcode = ConvertService.ConvertToString(r["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(r["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(r["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(r["WebGoodsNum"]);
                string webBarCodeNum = ConvertService.ConvertToString(r["WebBarcodeNum"]);
                int webQuantity = ConvertService.ConvertToInt(r["WebQuantity"]);
                // The raw quantity is passed on; the called overload clamps it to zero before
                // sending but logs the unclamped value.
                int quantity = ConvertService.ConvertToInt(r["Quantity"]);
                bool success = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarCodeNum, webQuantity, quantity);
                // Failed SKUs are not added anywhere here; the failure count in the summary below
                // is derived from the totals.
                if (success)
                {
                    DataRow drSucceed = dtUploadSucceed.NewRow();
                    drSucceed["WebBarcodeNum"] = webBarCodeNum;
                    // The quantity is stored as sent, so a negative value is stored as 0.
                    drSucceed["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    drSucceed["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    drSucceed["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(drSucceed);
                    successCount++;
                }
            }
            // Failures are computed as changed rows minus successes minus rows queued for retry.
            // For example, 10 changed rows with 8 successes and 0 queued give 2 failures.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(), successCount.ToString(), (rows.Count - successCount - dt.Rows.Count).ToString(), dt.Rows.Count.ToString()));
            return dt;
        }

        /// <summary>
        /// 获取宝贝的数量
        /// </summary>
        /// <param name="webBarcodeNum"></param>
        /// <returns></returns>
        private Dictionary<string, int> GetOnlineQuantity(List<DataRow> webBarcodeNum)
        {
            // Returns stock per WebBarcodeNum as reported by the API. An empty input list returns
            // an empty dictionary without calling the API.
            Dictionary<string, int> retVal = new Dictionary<string, int>();
            string[] barcodeNums = webBarcodeNum.Select(m => ConvertService.ConvertToString(m["WebBarcodeNum"])).ToArray();
            if (barcodeNums.Length == 0)
            {
                return retVal;
            }
            // All SKU keys go to the API in one request as a JSON array of strings.
            string param = JsonConvert.SerializeObject(barcodeNums);
            string json = _apiClient.GetOnLineStockBySkuKey(param);
            JObject jo = JsonConvert.DeserializeObject(json) as JObject;
            if (jo["result"] == null)
            {
                throw new Exception("不包含结点“result”");
            }
            if (jo["status"] == null)
            {
                throw new Exception("不包含结点“status”");
            }
            // The response counts as an error only when result.data is not truthy and the status
            // code is not the success code. Code 1102404 is also let through, so the method goes
            // on to read whatever data is present.
            if (!ConvertService.ConvertToBool(jo["result"]["data"]) && ConvertService.ConvertToString(jo["status"]["code"]) != "0000000")
            {
                if (ConvertService.ConvertToString(jo["status"]["code"]).Trim() != "1102404")//无sku的库存
                {
                    throw new Exception(ConvertService.ConvertToString(jo["status"]["code"]) + ":" + ConvertService.ConvertToString(jo["status"]["msg"]));
                }
            }
            if (jo["result"]["data"] == null)
            {
                throw new Exception("不包含结点“result.data”");
            }
            JToken jt = jo["result"]["data"];
            foreach (DataRow r in webBarcodeNum)
            {
                string barcodeNum = ConvertService.ConvertToString(r["WebBarcodeNum"]);
                // SKUs absent from the returned data get no entry in the dictionary, so callers
                // must check for the key. A duplicate key in the input just writes the same entry
                // again.
                if (jt[barcodeNum] != null)
                {
                    retVal[barcodeNum] = ConvertService.ConvertToInt(jt[barcodeNum]["stock"]);
                }
            }
            return retVal;
        }

        /// <summary>
        /// 自动下架，库存为0的
        /// </summary>
        /// <param name="rows"></param>
        /// <returns></returns>
        private int ItemDelisting(ref List<DataRow> rows)
        {
            int successCount = 0;
            string webGoodsNum = null;
            List<string> zeoNumList = new List<string>();
            // Maps each WebGoodsNum to one quantity. Once a product has a positive quantity it is
            // kept, while a zero or negative value can still be replaced by a later SKU. For
            // example, SKU quantities 0, 5, 0 for one product store 0, then 5, then skip the
            // third, so the product is not delisted.
            Dictionary<string, int> companyPriceions = new Dictionary<string, int>();
            foreach (DataRow r in rows)
            {
                webGoodsNum = ConvertService.ConvertToString(r["WebGoodsNum"]);
                if (companyPriceions.ContainsKey(webGoodsNum))
                {
                    if (companyPriceions[webGoodsNum] > 0)//防止一个产品有多个SKU，有的上架有的不上架
                    {
                        continue;
                    }
                }
                companyPriceions[webGoodsNum] = ConvertService.ConvertToInt(r["Quantity"]);
            }
            foreach (KeyValuePair<string, int> r in companyPriceions)
            {
                if (r.Value <= 0)
                {
                    zeoNumList.Add(r.Key);
                }
            }
            // Every changed row of the candidate products is sent with its WebBarcodeNum. The list
            // is then replaced by the products the data layer returns as having no quantity, so
            // that lookup decides the final set.
            if (zeoNumList.Count > 0)
            {
                DataTable dtWebGoods = new DataTable();
                dtWebGoods.Columns.Add("WebGoodsNum");
                dtWebGoods.Columns.Add("WebBarcodeNum");
                foreach (DataRow r in rows)
                {
                    webGoodsNum = ConvertService.ConvertToString(r["WebGoodsNum"]);
                    if (!zeoNumList.Contains(webGoodsNum))
                    {
                        continue;
                    }
                    DataRow dr = dtWebGoods.NewRow();
                    dr["WebGoodsNum"] = webGoodsNum;
                    dr["WebBarcodeNum"] = r["WebBarcodeNum"];
                    dtWebGoods.Rows.Add(dr);
                }
                DataTable dt = _dalKS2_OnlineGoods.GetNoQuantityWebGoodsNum(_ksCustomerEx.KSCustomer_ID, dtWebGoods);
                zeoNumList.Clear();
                foreach (DataRow r in dt.Rows)
                {
                    zeoNumList.Add(ConvertService.ConvertToString(r["WebGoodsNum"]));
                }
                // The count is the number of products sent for delisting. The bool from each
                // delisting call is not checked, so failed calls still add to it.
                successCount = zeoNumList.Count;
            }
            if (successCount > 0)
            {
                foreach (string r in zeoNumList)
                {
                    ItemDelisting(_ksCustomerEx.KSCustomer_ID, r);
                }
            }
            return successCount;
        }

        /// <summary>
        /// 自动下架，库存为0的 ,并记录日志
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="webGoodsNum"></param>
        /// <returns></returns>
        private bool ItemDelisting( string ksCustomer_ID,  string webGoodsNum)
        {
            // No barcode or name is known at product level, so the log stores the product number
            // in WebGoods_No and records an online quantity of 0.
            KS2_StockLog stockLog = new KS2_StockLog();
            stockLog.Barcode = "";
            stockLog.FailMessage = "自动下架成功!";
            stockLog.IsSuccess = true;
            stockLog.KSCustomer_ID = ksCustomer_ID;
            stockLog.LastUpdateTime = DateTime.Now;
            stockLog.OnlineQuantity = 0;
            stockLog.SyncType = base.IsAutoUpdate ? "自动" : "手工";
            stockLog.WebGoods_Name = "";
            stockLog.WebGoods_No = webGoodsNum;
            try
            {
                string json = string.Empty;
                //自动下架库存为0的
                json = _apiClient.ItemDelisting(webGoodsNum);
                // An error text or an exception gives false, as in the other per-item calls, and
                // the finally block saves the log on every path.
                string errorMsg = GetErrorMsg(json);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "自动下架失败，原因：" + errorMsg;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                stockLog.IsSuccess = false;
                stockLog.FailMessage = "自动下架失败，原因：" + ex.ToString();
                return false;
            }
            finally//记录日志
            {
                _dalKS2_StockLog.SaveStockLogAsync(stockLog);
            }
        }
        /// <summary>
        /// 同步库存，并记录日志
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="barcode"></param>
        /// <param name="webGoods_Name"></param>
        /// <param name="webGoods_No"></param>
        /// <param name="webGoodsNum"></param>
        /// <param name="webBarCodeNum"></param>
        /// <param name="webQuantity"></param>
        /// <param name="quantity"></param>
        /// <returns></returns>
        private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity)
        {
            // The log keeps the online quantity from before the update and the quantity as
            // received, so a negative local count is logged as it is even though zero is sent. For
            // example, quantity -3 is logged as -3 and sent as 0.
            KS2_StockLog stockLog = new KS2_StockLog();
            stockLog.Barcode = barcode;
            stockLog.FailMessage = "成功";
            stockLog.IsSuccess = true;
            stockLog.KSCustomer_ID = ksCustomer_ID;
            stockLog.LastUpdateTime = DateTime.Now;
            stockLog.OnlineQuantity = webQuantity;
            stockLog.SyncType = base.IsAutoUpdate ? "自动" : "手工";
            stockLog.UpdateQuantity = quantity;
            stockLog.WebGoods_Name = webGoods_Name;
            stockLog.WebGoods_No = webGoods_No;

            string json = string.Empty;
            try
            {
                //更新第三方库存
                if (quantity < 0)
                {
                    quantity = 0;
                }
                // The stock is set per SKU by WebBarcodeNum, not per product.
                json = _apiClient.UpdateSkuStock(webBarCodeNum, quantity);
                string errorMsg = GetErrorMsg(json);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "失败，原因：" + errorMsg;
                    return false;
                }
                return true;
                
            }
            catch (Exception ex)
            {
                stockLog.IsSuccess = false;
                stockLog.FailMessage = "失败，原因：" + ex.ToString() ;
                return false;
            }
            finally//记录日志
            {
                _dalKS2_StockLog.SaveStockLogAsync(stockLog);
            }
        }

        /// <summary>
        /// 获取错误消息
        /// </summary>
        /// <param name="Json"></param>
        /// <returns></returns>
        private string GetErrorMsg(string Json)
        {
            string errorMsg = "";
            // A response that is not a JSON object leaves jo null, and the first lookup throws;
            // every caller in this class catches that and treats it as a failure.
            JObject jo = JsonConvert.DeserializeObject(Json) as JObject;
            if (jo["result"] == null)
            {
                errorMsg = "不包含结点“result”";
            }
            // A missing status overwrites the missing-result text, and the data and code check
            // below runs only when both nodes exist.
            if (jo["status"] == null)
            {
                errorMsg = "不包含结点“status”";
            }
            // A response counts as success when result.data converts to true or the status code is
            // "0000000". Otherwise the error text is the code and the message joined by a colon.
            if (string.IsNullOrEmpty(errorMsg) && !ConvertService.ConvertToBool(jo["result"]["data"]) && ConvertService.ConvertToString(jo["status"]["code"]) != "0000000")
            {
                errorMsg = ConvertService.ConvertToString(jo["status"]["code"]) + ":" + ConvertService.ConvertToString(jo["status"]["msg"]);
            }
            return errorMsg;
        }
    }
}
