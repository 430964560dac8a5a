/*
 * Pushes local stock quantities for a set of barcodes to the WeiXuan platform, delisting goods
 * whose changed SKUs show no stock and optionally relisting goods that have stock. Upload
 * refreshes the token, runs the batch UploadStock once, and runs it up to three more times while
 * its error table still has rows. It then writes successful quantities back through the
 * online-goods DAL. When the shop's stock options enable AutoOnSale, it relists the succeeded
 * items that have stock. Each per-item or per-SKU platform call builds a KS2_StockLog record and
 * saves it in a finally block. GetErrorMsg turns each JSON response into an empty string for
 * success or an error text. All progress goes into one StringBuilder that is written to the log
 * once at the end.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Linq;

using Kingshop.IApi;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using Kingshop.Dal;
using Kingshop.Api.WeiXuan;

using CommonExtend;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api
{
    /// <summary>
    /// Members used here but not declared, such as _ksCustomerEx, the DAL objects and IsAutoUpdate,
    /// come from the base class Stock.
    /// </summary>
    public class StockWeiXuan : Stock, IStock
    {
        /// <summary>
        /// Built once per customer in the constructor and used for every listing, delisting and SKU
        /// stock call.
        /// </summary>
        private readonly ApiClient _apiClient;

        public StockWeiXuan(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 同步所有需要同步库存的商品
        /// </summary>
        /// <param name="dtBarcode">条码列表</param>
        /// <returns>操作结果</returns>
        public ApiResult Upload(DataTable dtBarcode)
        {
            var result = new ApiResult();

            // Passed by ref into every UploadStock pass, so it accumulates the succeeded rows of
            // the first pass and of all retries; its column names must match the ones UploadStock
            // writes.
            DataTable dtUploadSucceed = new DataTable();

            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]蘑菇街平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));

            // The token refresh sits inside the try, so a refresh failure is reported as Code -1
            // with the logged exception.
            try
            {
                //更新AccessToken
                WeiXuanEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx);

                //第一次上传
                DataTable dtUploadStockError = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);

                //如果还有未处理成功的，继续处理3次
                int remainingTimes = 3;

                // remainingTimes counts down 3, 2, 1, 0, so at most three retries follow the first
                // pass, and the loop stops early once a pass returns no error rows.
                while (dtUploadStockError.Rows.Count > 0 && remainingTimes > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtUploadStockError.Rows.Count.ToString()));

                    // Before each retry, the failed rows' WebQuantity is written back; the
                    // returned row count is not used.
                    int upWebQuantity = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadStockError);

                    // The retry feeds the error table in as the barcode list, so stock is
                    // recalculated and related orders are downloaded again for just those rows.
                    dtUploadStockError = UploadStock(ref dtUploadSucceed, ref sb, dtUploadStockError);

                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtUploadStockError.Rows.Count.ToString()));

                    remainingTimes--;
                }

                // Barcodes still failing after the retries are listed comma-separated, with a
                // trailing comma, in the log text.
                if (dtUploadStockError.Rows.Count > 0)
                {
                    sb.Append(@"未处理条形码：");
                    foreach (DataRow dr in dtUploadStockError.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }

                //成功的更新同步库存数
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    // Succeeded quantities from all passes are written in a single call after the
                    // retries finish.
                    int ret = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }
                //同步完成，判断是否商品需要上架
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));

                    var optionsRule = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                    // Auto-listing runs only when both option tables have rows and the first row
                    // of the second table has AutoOnSale set to true.
                    if (optionsRule.Tables[0].Rows.Count > 0 && optionsRule.Tables[1].Rows.Count > 0 && ConvertService.ConvertToBool(optionsRule.Tables[1].Rows[0]["AutoOnSale"]))
                    {
                        // Candidates are limited to SKUs that succeeded in this run, not the whole
                        // shop.
                        DataTable dtAutoOnSale = _dalKS2_OnlineGoods.GetWebGoodsNumInStock(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtAutoOnSale.Rows.Count.ToString()));

                        if (dtAutoOnSale.Rows.Count > 0)
                        {
                            DataTable dtSucceed = AutoOnSale(dtAutoOnSale);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个", Utils.DateTimeNowString(), dtSucceed.Rows.Count.ToString()));

                            // Only barcodes whose listing call succeeded get their goods status
                            // updated.
                            int retStatus = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dtSucceed);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }
                }

                Kingshop.Dal.KS2_Options ksOptions = new Kingshop.Dal.KS2_Options();
                // The last-upload time is saved only when the whole run reaches this point without
                // an exception.
                ksOptions.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.UploadStockLastTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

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
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                // Written in the finally block, so the log text is saved for both successful and
                // failed runs.
                Log.SaveLog("线上库存同步", sb.ToString());
            }

            return result;
        }


        /// <summary>
        /// 批量为线上商品自动上架
        /// </summary>
        /// <param name="dtAutoOnSale">需要进行上架操作的商品</param>
        /// <returns>上架成功的商品</returns>
        private DataTable AutoOnSale(DataTable dtAutoOnSale)
        {
            // Collects barcodes whose listing call succeeded; the caller passes this table to
            // UpdateGoodsStatus.
            DataTable dtSucceed = new DataTable();
            dtSucceed.Columns.Add("Barcode");

            foreach (DataRow dr in dtAutoOnSale.Rows)
            {
                string barcode = ConvertService.ConvertToString(dr["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(dr["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                // Rows whose WebQuantity is 0 or below are skipped on the next line, with no
                // listing call and no stock log.
                int webQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);

                //若线上库存大于0
                if (webQuantity <= 0) continue;

                //上架成功
                bool ret = AutoOnSale(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webQuantity);
                // Only true results, meaning no exception and an empty GetErrorMsg, are added to
                // dtSucceed.
                if (ret)
                {
                    DataRow drNew = dtSucceed.NewRow();
                    drNew["Barcode"] = barcode;
                    dtSucceed.Rows.Add(drNew);
                }
            }

            return dtSucceed;
        }

        /// <summary>
        /// 为线上商品自动上架
        /// </summary>
        /// <param name="ksCustomer_ID">商城ID</param>
        /// <param name="barcode">条形码</param>
        /// <param name="webGoods_Name">线上商品名称</param>
        /// <param name="webGoods_No">线上商品编号</param>
        /// <param name="webGoodsNum">线上商品支付宝编号</param>
        /// <param name="webQuantity">线上商品库存</param>
        /// <returns>上架结果</returns>
        private bool AutoOnSale(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, int webQuantity)
        {
            // The log starts as a success and is overwritten on failure; the finally block saves
            // it on every path, including the early returns.
            KS2_StockLog log = new KS2_StockLog
            {
                Barcode = barcode,//同步后的条形码
                FailMessage = "自动上架成功!",
                IsSuccess = true,
                KSCustomer_ID = ksCustomer_ID,
                LastUpdateTime = DateTime.Now,
                OnlineQuantity = webQuantity,
                SyncType = IsAutoUpdate ? "自动" : "手工",
                WebGoods_Name = webGoods_Name,
                WebGoods_No = webGoods_No,
            };

            string responseContext = string.Empty;
            try
            {
                // Listing is done per goods item by webGoodsNum, not per SKU.
                responseContext = _apiClient.ItemListing(webGoodsNum);

                var errJson = GetErrorMsg(responseContext);
                if (!string.IsNullOrEmpty(errJson))
                {
                    log.IsSuccess = false;
                    log.FailMessage = "自动上架失败，原因：" + errJson;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                log.IsSuccess = false;
                // The full exception text, including the stack trace, becomes the failure message.
                log.FailMessage = "自动上架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // Started without awaiting, so the result returns before the log save completes.
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
        }


        /// <summary>
        /// 上传批量库存
        /// </summary>
        /// <param name="dtUploadSucceed">上传成功</param>
        /// <param name="sb">日志单项</param>
        /// <param name="dtBarcode">条码列表</param>
        /// <returns></returns>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            // Returned to Upload, where its row count drives the retry loop.
            DataTable dtError = new DataTable();
            dtError.Columns.Add("WebBarcodeNum");
            dtError.Columns.Add("WebQuantity");
            dtError.Columns.Add("Barcode");

            // Related orders are downloaded before stock is read; a negative result code throws,
            // which aborts the whole Upload through its catch, not just this pass.
            Tool tool = new Tool();
            //在同步库存前下载关联未发货订单
            ApiResult result = tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (result.Code < 0)
            {
                throw new Exception(string.Format("同步库存前订单下载出错，原因：{0}", result.Msg));
            }

            DataTable dtStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);

            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtStock.Rows.Count.ToString()));

            // Mode 1 compares against WebQuantity, and any other value compares against
            // LastSyncQuantity. For example, with Quantity 8, LastSyncQuantity 8 and WebQuantity
            // 5, mode 1 uploads the SKU and mode 0 skips it.
            int uploadStockComparisonMode = ConvertService.ConvertToInt(new Kingshop.Dal.KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));

            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, uploadStockComparisonMode));

            List<DataRow> needUploadStockRows = new List<DataRow>();
            foreach (DataRow dr in dtStock.Rows)
            {
                int stock = ConvertService.ConvertToInt(dr["Quantity"]);
                int lastSyncQuantity = ConvertService.ConvertToInt(dr["LastSyncQuantity"]);
                if (uploadStockComparisonMode == 1)
                {
                    lastSyncQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                }

                // Negative stock is clamped to 0 before comparing, so Quantity -3 with a last
                // value of 0 needs no upload.
                if (stock < 0) stock = 0;

                //与最新库存一致的不用同步
                if (stock == lastSyncQuantity)
                    continue;
                else
                    needUploadStockRows.Add(dr);
            }

            //如果商品库存为0则进行下架操作
            ItemDelisting(ref needUploadStockRows);

            // ItemDelisting only reads the list, so this count still includes SKUs of goods that
            // were just delisted, and those SKUs are also uploaded below.
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), needUploadStockRows.Count.ToString()));

            int uploadSucceedCount = 0;
            //循环批量同步SKU库存
            foreach (DataRow dr in needUploadStockRows)
            {
                string barcode = ConvertService.ConvertToString(dr["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(dr["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                string webBarcodeNum = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                int webQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                int quantity = ConvertService.ConvertToInt(dr["Quantity"]);

                // The raw Quantity is passed, and the per-SKU method clamps it to 0 before
                // sending.
                bool upload = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarcodeNum, webQuantity, quantity);

                if (upload)
                {
                    #region 记录更新到库存
                    DataRow drNew = dtUploadSucceed.NewRow();
                    drNew["WebBarcodeNum"] = webBarcodeNum;
                    // The same clamp is applied here, so the stored WebQuantity and
                    // LastSyncQuantity match what was sent.
                    drNew["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    drNew["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    drNew["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(drNew);
                    #endregion

                    uploadSucceedCount++;
                }
            }
            // The failure count is needed minus succeeded minus error rows; for example, 10
            // needed, 7 succeeded and 0 error rows logs 3 failed.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(),
                uploadSucceedCount.ToString(), (needUploadStockRows.Count - uploadSucceedCount - dtError.Rows.Count).ToString(), dtError.Rows.Count.ToString()));
            return dtError;
        }

        /// <summary>
        /// 根据线上商品SKU编号获取商品在线库存
        /// </summary>
        /// <param name="webBarcodeNum"></param>
        /// <returns>
        /// KEY:线上商品SKU编号
        /// VALUE:在线库存
        /// </returns>
        private Dictionary<string, int> GetOnlineQuantity(List<DataRow> webBarcodeNum)
        {
            // An empty row list returns an empty dictionary without calling the platform.
            Dictionary<string, int> quantityDic = new Dictionary<string, int>();

            string[] skuIdArray = webBarcodeNum.Select(m => ConvertService.ConvertToString(m["WebBarcodeNum"])).ToArray();

            if (skuIdArray.Length == 0)
            {
                return quantityDic;
            }

            // The SKU numbers are sent as a JSON array string, for example ["a","b"].
            string skuKey = JsonConvert.SerializeObject(skuIdArray);
            string responseContext = _apiClient.GetOnLineStockBySkuKey(skuKey);
            JObject resultObj = JsonConvert.DeserializeObject(responseContext) as JObject;
            if (resultObj["result"] == null)
                throw new Exception("不包含结点“result”");
            if (resultObj["status"] == null)
                throw new Exception("不包含结点“status”");
            // The call throws when result.data is falsy and the status code is anything other than
            // "0000000", using the code and msg as the text.
            if (!ConvertService.ConvertToBool(resultObj["result"]["data"]) && ConvertService.ConvertToString(resultObj["status"]["code"]) != "0000000")
                throw new Exception(ConvertService.ConvertToString(resultObj["status"]["code"]) + ":" + ConvertService.ConvertToString(resultObj["status"]["msg"]));
            if (resultObj["result"]["data"] == null)
                throw new Exception("不包含结点“result.data”");

            JToken skus = resultObj["result"]["data"];
            foreach (DataRow dr in webBarcodeNum)
            {
                string skuId = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                // Each stock value is read from data keyed by SKU number; a repeated SKU number
                // overwrites the same dictionary key.
                quantityDic[skuId] = ConvertService.ConvertToInt(skus[skuId]["stock"]);
            }

            return quantityDic;
        }

        /// <summary>
        /// 执行下架操作的线上商品数量
        /// </summary>
        /// <param name="rows"></param>
        /// <returns></returns>
        private int ItemDelisting(ref List<DataRow> rows)
        {
            // Returns how many goods items were chosen for delisting; the caller ignores this
            // count.
            int ret = 0;

            string webGoodsNum;
            List<string> needDelisting_webGoodsNum = new List<string>();
            Dictionary<string, int> dicSkuStock = new Dictionary<string, int>();

            //统计每个商品的库存
            foreach (DataRow dr in rows)
            {
                webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                // A goods item keeps the first positive SKU quantity it sees; otherwise later SKUs
                // overwrite it. For example, SKU quantities 0, 4, 0 end at 4 and the item is kept,
                // while 0, 0 end at 0 and the item becomes a candidate.
                if (dicSkuStock.ContainsKey(webGoodsNum) && dicSkuStock[webGoodsNum] > 0)
                {
                    continue;
                }

                dicSkuStock[webGoodsNum] = ConvertService.ConvertToInt(dr["Quantity"]);
            }

            //获取库存不大于0的商品
            foreach (var sku in dicSkuStock)
            {
                // Only the changed rows passed in are considered, so a goods item whose in-stock
                // SKUs did not change can still appear here with 0.
                if (sku.Value <= 0)
                {
                    needDelisting_webGoodsNum.Add(sku.Key);
                }
            }

            if (needDelisting_webGoodsNum.Count > 0)
            {
                //获取需要下架的线上商品对应的SKU
                DataTable dt = new DataTable();
                // The candidate goods and their SKU numbers go to the DAL, and only the goods it
                // returns are delisted, since the list is rebuilt from its result.
                dt.Columns.Add("WebGoodsNum");
                dt.Columns.Add("WebBarcodeNum");

                foreach (DataRow dr in rows)
                {
                    webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                    if (needDelisting_webGoodsNum.Contains(webGoodsNum))
                    {
                        DataRow row = dt.NewRow();
                        row["WebGoodsNum"] = webGoodsNum;
                        row["WebBarcodeNum"] = dr["WebBarcodeNum"];
                        dt.Rows.Add(row);
                    }
                }

                DataTable dtNoQuantityWebGoodsNum = _dalKS2_OnlineGoods.GetNoQuantityWebGoodsNum(_ksCustomerEx.KSCustomer_ID, dt);

                needDelisting_webGoodsNum.Clear();
                foreach (DataRow dr in dtNoQuantityWebGoodsNum.Rows)
                {
                    needDelisting_webGoodsNum.Add(ConvertService.ConvertToString(dr["WebGoodsNum"]));
                }

                ret = needDelisting_webGoodsNum.Count;
            }

            //成功的需要进行下架操作
            //失败的不回滚商品下架操作
            if (ret > 0)
            {
                // Each item is delisted separately, and the bool result of each call is not
                // checked.
                foreach (string item in needDelisting_webGoodsNum)
                {
                    ItemDelisting(_ksCustomerEx.KSCustomer_ID, item);
                }
            }
            return ret;
        }

        /// <summary>
        /// 为线上商品自动下架
        /// </summary>
        /// <param name="ksCustomer_ID">商城ID</param>
        /// <param name="webGoodsNum">线上商品支付宝编号</param>
        /// <returns>下架结果</returns>
        private bool ItemDelisting(string ksCustomer_ID, string webGoodsNum)
        {
            // A delisting has no barcode or name here, so those fields stay empty, WebGoods_No
            // holds webGoodsNum, and OnlineQuantity is 0.
            KS2_StockLog log = new KS2_StockLog
            {
                Barcode = "",//同步后的条形码
                FailMessage = "自动下架成功!",
                IsSuccess = true,
                KSCustomer_ID = ksCustomer_ID,
                LastUpdateTime = DateTime.Now,
                OnlineQuantity = 0,
                SyncType = IsAutoUpdate ? "自动" : "手工",
                WebGoods_Name = "",
                WebGoods_No = webGoodsNum,
            };

            try
            {
                string responseContext = string.Empty;
                responseContext = _apiClient.ItemDelisting(webGoodsNum);

                var errJson = GetErrorMsg(responseContext);
                if (!string.IsNullOrEmpty(errJson))
                {
                    log.IsSuccess = false;
                    log.FailMessage = "自动下架失败，原因：" + errJson;

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                log.IsSuccess = false;
                log.FailMessage = "自动下架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // Saved without awaiting on every path, including the early returns.
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
        }


        /// <summary>
        /// 上传线上库存
        /// </summary>
        /// <param name="ksCustomer_ID">商城号</param>
        /// <param name="barcode">商品条形码</param>
        /// <param name="webGoods_Name">线上商品名称</param>
        /// <param name="webGoods_No">线上商品编号</param>
        /// <param name="webGoodsNum">线上商品支付宝编号</param>
        /// <param name="webBarCodeNum">线上商品SKU支付宝编号</param>
        /// <param name="webQuantity">线上商品库存</param>
        /// <param name="quantity">实时库存</param>
        /// <returns>上传操作结果</returns>
        private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity)
        {
            // The log is built before the clamp below, so UpdateQuantity records the unclamped
            // quantity, for example -2 while 0 is sent.
            KS2_StockLog log = new KS2_StockLog
            {
                Barcode = barcode,
                FailMessage = "成功",
                IsSuccess = true,
                KSCustomer_ID = ksCustomer_ID,
                LastUpdateTime = DateTime.Now,
                OnlineQuantity = webQuantity,
                SyncType = IsAutoUpdate ? "自动" : "手工",
                UpdateQuantity = quantity,
                WebGoods_Name = webGoods_Name,
                WebGoods_No = webGoods_No,
            };

            string responseContext = string.Empty;
            try
            {
                if (quantity < 0)
                {
                    quantity = 0;
                }

                // Stock is set per SKU by its platform SKU number.
                responseContext = _apiClient.UpdateSkuStock(webBarCodeNum, quantity);

                string errJson = GetErrorMsg(responseContext);
                if (!string.IsNullOrEmpty(errJson))
                {
                    log.IsSuccess = false;
                    log.FailMessage = "失败，原因：" + errJson;

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                log.IsSuccess = false;
                log.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
        }

        /// <summary>
        /// Returns an empty string for success. When result.data is falsy and status.code is not
        /// "0000000", it returns "code:msg"; for example, code "E1" with msg "bad" gives "E1:bad".
        /// Callers treat any non-empty text as failure, and an exception thrown here reaches their
        /// catch blocks.
        /// </summary>
        private string GetErrorMsg(string Json)
        {
            string errMsg = "";

            JObject resultObj = JsonConvert.DeserializeObject(Json) as JObject;
            if (resultObj["result"] == null)
                errMsg = "不包含结点“result”";
            if (resultObj["status"] == null)
                errMsg = "不包含结点“status”";
            if (!ConvertService.ConvertToBool(resultObj["result"]["data"]) && ConvertService.ConvertToString(resultObj["status"]["code"]) != "0000000")
                errMsg = ConvertService.ConvertToString(resultObj["status"]["code"]) + ":" + ConvertService.ConvertToString(resultObj["status"]["msg"]);

            return errMsg;
        }
    }
}
