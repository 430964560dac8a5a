/*
 * Pushes locally computed stock quantities for the store's Jingdong SKUs to the platform, then
 * optionally lists items for sale. Upload drives the run by calling the table-level UploadStock.
 * UploadStock downloads related orders, reads local stock and picks the rows whose quantity
 * differs from the comparison value. It sends each picked row through the older or the newer
 * per-SKU call, chosen by the IsUseNewJDStockInterface option. Successful rows collect in one
 * shared table, which is written back to the local online-goods cache and then fed to AutoOnSale
 * when the store's scale options enable it. Every per-SKU attempt writes a stock log record, and
 * the run's text log is saved once at the end.
 */
using CommonExtend;
using Kingshop.Api.Jingdong;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingshop.Api
{
    /// <summary>
    /// 京东平台库存同步
    /// </summary>
    public class StockJingdong : Stock, IStock
    {
        /// <summary>
        /// Client for the platform calls used here: UpdateSkuStock, UpdateSkuStockNew and
        /// ItemListing.
        /// </summary>
        private readonly ApiClient _apiClient;
        private readonly GoodsJingdong _goodsJingdong;
        private readonly bool KS_StockSyncMinusStockUpdateZero;
        /// <summary>
        /// Set once in the constructor from IsUseNewJDStockInterface, so every row in a run goes
        /// through the same per-SKU method: UploadStockNew when true, the older UploadStock
        /// otherwise.
        /// </summary>
        private bool _IsUseNewStockInterface = false;

        public StockJingdong(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
            _goodsJingdong = new GoodsJingdong(ksCustomerEx);
            KS_StockSyncMinusStockUpdateZero = false;
            KS2_Options opt = new KS2_Options();
            // Compared with the string "1", so any other stored value leaves this false.
            KS_StockSyncMinusStockUpdateZero = opt.GetOptionsData("KS_StockSyncMinusStockUpdateZero") == "1";
            _IsUseNewStockInterface = CommonExtend.ConvertService.ConvertToBool(opt.GetOptionsData("IsUseNewJDStockInterface"));
        }

        /// <summary>
        /// Runs a full stock sync for the given barcodes. Returns Code 1 when the run completes,
        /// even if some SKUs failed, and Code -1 with the exception message otherwise; per-SKU
        /// failures appear only in the stock log and the text log.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            var ar = new ApiResult();
            // Collects every SKU accepted by the platform across the first pass and any retries.
            // Its four columns match what UploadStock writes and what UpdateWebQuantity and
            // GetWebGoodsNumInStock receive.
            var dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");//标识商品编码
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");
            // Text log for the whole run; each pass of UploadStock appends its counts to it, and
            // it is saved once in finally.
            var sb = new StringBuilder();

            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]京东平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                #region
                // First pass over the caller's barcodes; the returned table holds the rows left
                // for another attempt.
                var dt = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                int tryTimes = 3;
                // Up to three more passes while rows remain, each fed only the rows the previous
                // pass returned. With three rows left after the first pass and none after the
                // second, the loop runs once.
                while (dt.Rows.Count > 0 && tryTimes > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dt.Rows.Count.ToString()));
                    //重新尝试前，更新下本地线上数量缓存
                    int _count = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dt);
                    dt = UploadStock(ref dtUploadSucceed, ref sb, dt);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dt.Rows.Count.ToString()));
                    tryTimes--;
                }
                // Rows still left after the retries are only named in the text log, as a barcode
                // list with a trailing comma; they do not change the result code.
                if (dt.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow row in dt.Rows)
                    {
                        sb.Append(row["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }

                // Written back only when something succeeded. Both WebQuantity and
                // LastSyncQuantity of these rows hold the clamped quantity that was sent, and the
                // next run compares against them.
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    //更新本地线上商品库存数量
                    int _result = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }
                #endregion

                // Auto listing is considered only when this run pushed at least one SKU, and only
                // those SKUs are candidates.
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));

                    #region 自动上架

                    // The condition reads Tables[1].Rows[0] only after both tables are known to have
                    // rows, because of short-circuit evaluation. Any exception here jumps to the
                    // catch, which sets Code to -1 and skips saving the sync time.
                    DataSet dsStockScale = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                    //判断是否需要自动上架
                    if (dsStockScale.Tables[0].Rows.Count > 0 && dsStockScale.Tables[1].Rows.Count > 0 && ConvertService.ConvertToBool(dsStockScale.Tables[1].Rows[0]["AutoOnSale"]))
                    {
                        //自动上架
                        DataTable dtOnSale = _dalKS2_OnlineGoods.GetWebGoodsNumInStock(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtOnSale.Rows.Count.ToString()));

                        if (dtOnSale.Rows.Count > 0)
                        {
                            // AutoOnSale skips rows whose WebQuantity is zero or below and returns
                            // only the barcodes the platform accepted, so its count can be lower
                            // than dtOnSale's.
                            var dtAutoOnSaleSucceed = AutoOnSale(dtOnSale);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个",
                            Utils.DateTimeNowString(), dtAutoOnSaleSucceed.Rows.Count.ToString()));

                            // Marks the listed barcodes in the local online-goods table; it is
                            // called even when no listing succeeded, with an empty table.
                            int _result = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dtAutoOnSaleSucceed);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }
                    #endregion
                }
                // Reached only when no exception was thrown, so a failed run leaves the previous
                // last-sync time in place. The time is stored as text in yyyy-MM-dd HH:mm:ss form.
                KS2_Options options = new KS2_Options();
                options.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_LastStockSyncTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                ar.Code = 1;
            }
            catch (Exception ex)
            {
                // Exceptions from order download, data access or option reads end the run here.
                // SKUs already pushed stay pushed, but the cache write-back and auto listing that
                // would follow are skipped.
                ar.Code = -1;
                ar.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Runs on success and failure alike, so each run leaves one text log entry.
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                Log.SaveLog("线上库存同步", sb.ToString());
            }
            return ar;
        }

        /// <summary>
        /// One pass: downloads related orders, reads local stock for dtBarcode, keeps rows whose
        /// clamped quantity differs from the comparison value, pushes each one and appends the
        /// successes to dtUploadSucceed. Returns a table with three columns that Upload uses for
        /// retries.
        /// </summary>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {

            #region 调整库存

            // Rows placed here are what Upload retries; the summary line below counts them apart
            // from failures.
            var dt = new DataTable();
            dt.Columns.Add("WebBarcodeNum");//标识商品编码
            dt.Columns.Add("WebQuantity");
            dt.Columns.Add("Barcode");
            Tool tool = new Tool();
            // Runs before the stock query. A negative Code throws, which ends the whole Upload in
            // its catch with no stock pushed in this pass.
            var _result = tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (_result.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + _result.Msg);
            }
            DataTable dtStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            // Per-location stock for the same barcodes, used only to append a distribution note to
            // each SKU's log message.
            DataSet dsPlugin_OuterStock = _dalKS2_StockSync.GetPlugin_OuterStockData(_ksCustomerEx.KSCustomer_ID, dtBarcode);

            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtStock.Rows.Count.ToString()));
            // Comparison mode from the store's options: 1 compares against the cached platform
            // WebQuantity, and any other value compares against LastSyncQuantity.
            int option = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, option));

            #region 判断是否需要推送
            List<DataRow> lstUpload = new List<DataRow>();
            foreach (DataRow row in dtStock.Rows)
            {
                int Quantity = ConvertService.ConvertToInt(row["Quantity"]);
                int LastSyncQuantity = ConvertService.ConvertToInt(row["LastSyncQuantity"]);
                if (option == 1)
                {
                    LastSyncQuantity = ConvertService.ConvertToInt(row["WebQuantity"]);
                }

                // Negative local stock counts as 0 for the comparison, so a row with Quantity -3
                // and a comparison value of 0 is skipped. The row itself keeps -3, and the per-SKU
                // methods clamp again before sending.
                if (Quantity < 0)
                {
                    Quantity = 0;
                }
                // Unchanged rows are skipped and produce no stock log record.
                if (Quantity == LastSyncQuantity)
                {
                    continue;
                }

                lstUpload.Add(row);
            }
            #endregion
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), lstUpload.Count.ToString()));
            int successfulCount = 0;
            foreach (DataRow row in lstUpload)
            {
                string Barcode = ConvertService.ConvertToString(row["Barcode"]);
                string WebGoods_Name = ConvertService.ConvertToString(row["WebGoods_Name"]);
                string WebGoods_No = ConvertService.ConvertToString(row["WebGoods_No"]);
                string WebGoodsNum = ConvertService.ConvertToString(row["WebGoodsNum"]);
                string WebBarCodeNum = ConvertService.ConvertToString(row["WebBarcodeNum"]);
                // WebQuantity is the cached platform quantity and is only recorded in the log as
                // OnlineQuantity; the value sent is Quantity.
                int WebQuantity = ConvertService.ConvertToInt(row["WebQuantity"]);

                int Quantity = ConvertService.ConvertToInt(row["Quantity"]);
                bool success;
                // Both methods take the same arguments and report success as a bool; a failure
                // inside them is logged and returned as false rather than thrown.
                if (_IsUseNewStockInterface)
                {
                    success = UploadStockNew(_ksCustomerEx.KSCustomer_ID, Barcode, WebGoods_Name, WebGoods_No, WebGoodsNum,
                    WebBarCodeNum, WebQuantity, Quantity, dsPlugin_OuterStock);
                }
                else
                {
                    success = UploadStock(_ksCustomerEx.KSCustomer_ID, Barcode, WebGoods_Name, WebGoods_No, WebGoodsNum,
                    WebBarCodeNum, WebQuantity, Quantity, dsPlugin_OuterStock);
                }
                if (success)
                {
                    DataRow dataRow = dtUploadSucceed.NewRow();
                    dataRow["WebBarcodeNum"] = WebBarCodeNum;//标识商品编码
                    // Stored clamped so the cache matches what was sent: a Quantity of -2 is
                    // recorded as 0 in both columns.
                    dataRow["WebQuantity"] = Quantity < 0 ? 0 : Quantity;
                    dataRow["LastSyncQuantity"] = Quantity < 0 ? 0 : Quantity;
                    dataRow["Barcode"] = Barcode;
                    dtUploadSucceed.Rows.Add(dataRow);
                    successfulCount++;
                }
            }
            // Failures are derived as selected minus succeeded minus retry rows. With 10 selected,
            // 7 succeeded and no retry rows, the log shows 7 succeeded and 3 failed.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(),
            successfulCount.ToString(), (lstUpload.Count - successfulCount - dt.Rows.Count).ToString(), dt.Rows.Count.ToString()));
            #endregion

            return dt;
        }

        /// <summary> 
        /// 自动上架
        /// </summary>
        private DataTable AutoOnSale(DataTable dtAutoOnSale)
        {
            // The result holds only Barcode, the one column UpdateGoodsStatus is given.
            var dt = new DataTable();
            dt.Columns.Add("Barcode");
            foreach (DataRow row in dtAutoOnSale.Rows)
            {
                string Barcode = ConvertService.ConvertToString(row["Barcode"]);
                string WebGoods_Name = ConvertService.ConvertToString(row["WebGoods_Name"]);
                string WebGoods_No = ConvertService.ConvertToString(row["WebGoods_No"]);
                string WebGoodsNum = ConvertService.ConvertToString(row["WebGoodsNum"]);
                int WebQuantity = ConvertService.ConvertToInt(row["WebQuantity"]);

                // Rows with no stock on the platform are not listed and are left out of the result
                // without a log record.
                if (WebQuantity <= 0)
                {
                    continue;
                }
                // Listing is done by WebGoodsNum, not by the WebBarcodeNum used for stock updates.
                var isSuccess = AutoOnSale(_ksCustomerEx.KSCustomer_ID, Barcode, WebGoods_Name, WebGoods_No, WebGoodsNum,
                    WebQuantity);
                if (isSuccess)
                {
                    DataRow dataRow = dt.NewRow();
                    dataRow["Barcode"] = Barcode;
                    dt.Rows.Add(dataRow);
                }
            }
            return dt;
        }

        /// <summary>
        /// 自动上架
        /// </summary>
        private bool AutoOnSale(string ksCustomer_ID, string barcode, string webGoods_Name,
            string webGoods_No, string webGoodsNum, int webQuantity)
        {

            // The log record starts as a success, is switched to failure below when needed, and is
            // saved in finally on every path.
            var stockLog = new KS2_StockLog();
            stockLog.Barcode = barcode;
            stockLog.FailMessage = "自动上架成功!";
            stockLog.IsSuccess = true;
            stockLog.KSCustomer_ID = ksCustomer_ID;
            stockLog.LastUpdateTime = DateTime.Now;
            stockLog.OnlineQuantity = webQuantity;
            stockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
            stockLog.WebGoods_Name = webGoods_Name;
            stockLog.WebGoods_No = webGoods_No;
            string response = string.Empty;
            try
            {
                response = _apiClient.ItemListing(webGoodsNum);

                // A response that is not a JSON object gives null here. The indexer below then
                // throws, and the catch turns that into a logged failure.
                var jo = JsonConvert.DeserializeObject(response) as JObject;
                var error = jo["jingdong_ware_write_upOrDown_responce"];
                // Success needs the response wrapper, its success field and a true value. A
                // missing wrapper, a missing field or a false value all count as failure, with the
                // raw response kept in the log.
                if ((error == null || error["success"] == null) || !ConvertService.ConvertToBool(error["success"]))
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "自动上架失败，原因：" + response;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Network and parsing errors are logged with the full exception text and returned
                // as false instead of thrown, so the loop moves on to the next item.
                stockLog.IsSuccess = false;
                stockLog.FailMessage = "自动上架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                //记录同步库存日志
                _dalKS2_StockLog.SaveStockLogAsync(stockLog);
            }
        }

        /// <summary>
        /// 更新外网库存
        /// </summary>
        private bool UploadStock(string ksCustomer_ID, string barcode,
            string webGoods_Name, string webGoods_No, string webGoodsNum,
            string webBarCodeNum, int webQuantity, int quantity, DataSet dsPlugin_OuterStock)
        {
            var stockLog = new KS2_StockLog();
            stockLog.Barcode = barcode;
            stockLog.FailMessage = "成功";
            stockLog.IsSuccess = true;
            stockLog.KSCustomer_ID = ksCustomer_ID;
            stockLog.LastUpdateTime = DateTime.Now;
            stockLog.OnlineQuantity = webQuantity;
            stockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
            // UpdateQuantity records the quantity before clamping, so a local -4 is logged as -4
            // while 0 is sent.
            stockLog.UpdateQuantity = quantity;
            stockLog.WebGoods_Name = webGoods_Name;
            stockLog.WebGoods_No = webGoods_No;
            // The distribution note is built before the call so it can be appended to the log
            // message whatever the outcome.
            string ispstockRows = "";
            if (dsPlugin_OuterStock != null && dsPlugin_OuterStock.Tables.Count > 0)
            {
                // Single quotes are doubled for the DataTable.Select filter, so barcode A'1
                // becomes BarCode='A''1'; a null barcode is searched as the empty string.
                DataRow[] rows = dsPlugin_OuterStock.Tables[0].Select("BarCode='" + (stockLog.Barcode ?? "").Replace("'", "''") + "'");
                if (rows.Length > 0)
                {
                    ispstockRows += "该条码当前库存分布如下：";
                    foreach (DataRow row in rows)
                    {
                        // Each match adds StockID, a label chosen by StockType (1 gives the shop
                        // label, anything else the warehouse label) and Quantity. For example,
                        // StockID S01 with type 1 and quantity 8 gives S01(店铺)=8;.
                        ispstockRows += ConvertService.ConvertToString(row["StockID"]) + (ConvertService.ConvertToString(row["StockType"]) == "1" ? "(店铺)=" : "(仓库)=") + ConvertService.ConvertToString(row["Quantity"]) + ";";
                    }
                }
            }
            string response = string.Empty;
            try
            {
                // Clamped again because the caller passes the unclamped row value.
                if (quantity < 0)
                {
                    quantity = 0;
                }
                response = _apiClient.UpdateSkuStock(webBarCodeNum, quantity);
                var jo = JsonConvert.DeserializeObject(response) as JObject;
                // The older interface reports success directly under
                // jingdong_stock_write_updateSkuStock_responce.success.
                var error = jo["jingdong_stock_write_updateSkuStock_responce"];
                if ((error == null || error["success"] == null) || !ConvertService.ConvertToBool(error["success"]))
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "失败，原因：" + response;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                stockLog.IsSuccess = false;
                stockLog.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // Appended in finally so both the success text and the failure reason carry the
                // distribution note.
                stockLog.FailMessage += ispstockRows;
                //记录同步库存日志
                _dalKS2_StockLog.SaveStockLogAsync(stockLog);
            }
        }

        /// <summary>
        /// 更新外网库存
        /// </summary>
        private bool UploadStockNew(string ksCustomer_ID, string barcode,
            string webGoods_Name, string webGoods_No, string webGoodsNum,
            string webBarCodeNum, int webQuantity, int quantity, DataSet dsPlugin_OuterStock)
        {
            // Logging, the distribution note and clamping work as in the older UploadStock; only
            // the call and the shape of the response differ.
            var stockLog = new KS2_StockLog();
            stockLog.Barcode = barcode;
            stockLog.FailMessage = "成功";
            stockLog.IsSuccess = true;
            stockLog.KSCustomer_ID = ksCustomer_ID;
            stockLog.LastUpdateTime = DateTime.Now;
            stockLog.OnlineQuantity = webQuantity;
            stockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
            stockLog.UpdateQuantity = quantity;
            stockLog.WebGoods_Name = webGoods_Name;
            stockLog.WebGoods_No = webGoods_No;
            string ispstockRows = "";
            if (dsPlugin_OuterStock != null && dsPlugin_OuterStock.Tables.Count > 0)
            {
                DataRow[] rows = dsPlugin_OuterStock.Tables[0].Select("BarCode='" + (stockLog.Barcode ?? "").Replace("'", "''") + "'");
                if (rows.Length > 0)
                {
                    ispstockRows += "该条码当前库存分布如下：";
                    foreach (DataRow row in rows)
                    {
                        ispstockRows += ConvertService.ConvertToString(row["StockID"]) + (ConvertService.ConvertToString(row["StockType"]) == "1" ? "(店铺)=" : "(仓库)=") + ConvertService.ConvertToString(row["Quantity"]) + ";";
                    }
                }
            }
            string response = string.Empty;
            try
            {
                if (quantity < 0)
                {
                    quantity = 0;
                }
                // Sends to the newer interface through UpdateSkuStockNew, using the same SKU-level
                // number.
                response = _apiClient.UpdateSkuStockNew(webBarCodeNum, quantity);
                var jo = JsonConvert.DeserializeObject(response) as JObject;
                var error = jo["jingdong_ware_stock_sku_set_responce"];
                // Here success sits one level deeper, at
                // jingdong_ware_stock_sku_set_responce.returnType.success; a missing wrapper or a
                // missing returnType counts as failure.
                if ((error == null || error["returnType"] == null) || !ConvertService.ConvertToBool(error["returnType"]["success"]))
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "失败，原因：" + response;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                stockLog.IsSuccess = false;
                stockLog.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // As in the older method, the note is appended on every outcome before the log is
                // saved.
                stockLog.FailMessage += ispstockRows;
                //记录同步库存日志
                _dalKS2_StockLog.SaveStockLogAsync(stockLog);
            }
        }
    }
}
