/*
 * Pushes local stock quantities for the store's Jingdong Daojia SKUs to that platform and
 * optionally puts them on sale. Upload runs the table-level UploadStock, retries any rows it
 * returns up to three times and writes successful quantities back to the local online-goods cache.
 * When the store's scale options enable it, Upload then lists those SKUs through AutoOnSale. Stock
 * comes from GetKSStockDJ as two tables: the first decides which SKUs to send, and the second adds
 * an extra per-barcode amount to the quantity sent. Platform calls pass the customer's MarketID
 * and succeed only when the response code field is 0, and every attempt writes a stock log record.
 */
using CommonExtend;
using Kingshop.Api.JingdongDJ;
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
    /// 京东到家平台库存同步
    /// </summary>
    public class StockJingdongDJ : Stock, IStock
    {
        /// <summary>
        /// Client for the Daojia calls used here, UpdateSkuStock and UpdateSale, both of which take
        /// the store's MarketID.
        /// </summary>
        private readonly ApiClient _apiClient;
        private readonly GoodsJingdongDJ _goodsJingdong;

        public StockJingdongDJ(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
            _goodsJingdong = new GoodsJingdongDJ(ksCustomerEx);
        }

        /// <summary>
        /// Returns Code 1 when the run completes and Code -1 with the exception message otherwise;
        /// per-SKU failures surface only in the logs.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            var ar = new ApiResult();
            var dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");//标识商品编码
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");
            var sb = new StringBuilder();

            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]京东到家平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                #region 
                var dt = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                int tryTimes = 3;
                // Retries up to three times, each time only on the rows the previous pass
                // returned, after refreshing their cached WebQuantity.
                while (dt.Rows.Count > 0 && tryTimes > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dt.Rows.Count.ToString()));
                    //重新尝试前，更新下本地线上数量缓存
                    int _count = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dt);
                    dt = UploadStock(ref dtUploadSucceed, ref sb, dt);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dt.Rows.Count.ToString()));
                    tryTimes--;
                }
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

                // Written back only when something succeeded; the stored quantity includes the
                // second table's extra amount.
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    //更新本地线上商品库存数量
                    int _result = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }
                #endregion

                #region 自动上架
                // Auto listing runs only after at least one successful push. Short-circuit
                // evaluation means Tables[1].Rows[0] is read only after both tables are known to
                // have rows.
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));

                    DataSet dsStockScale = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                    //判断是否需要自动上架
                    if (dsStockScale.Tables[0].Rows.Count > 0 && dsStockScale.Tables[1].Rows.Count > 0 && Torvoza.Core.ConvertService.ConvertToBool(dsStockScale.Tables[1].Rows[0]["AutoOnSale"]))
                    {
                        //自动上架
                        DataTable dtOnSale = _dalKS2_OnlineGoods.GetWebBarCodeNumInStock(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtOnSale.Rows.Count.ToString()));

                        if (dtOnSale.Rows.Count > 0)
                        {
                            // Candidates come from GetWebBarCodeNumInStock, and AutoOnSale lists
                            // each of them by its WebBarCodeNum.
                            var dtAutoOnSaleSucceed = AutoOnSale(dtOnSale);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个",
                            Utils.DateTimeNowString(), dtAutoOnSaleSucceed.Rows.Count.ToString()));

                            // Called even when no listing succeeded, with an empty Barcode table.
                            int _result = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dtAutoOnSaleSucceed);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }
                }
                #endregion
                // Reached only without an exception, so a failed run keeps the previous last-sync
                // time.
                KS2_Options options = new KS2_Options();
                options.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_LastStockSyncTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                ar.Code = 1;
            }
            catch (Exception ex)
            {
                // An order-download failure, a data error or any other exception ends the run
                // here. SKUs already pushed stay pushed, but the cache write-back and auto listing
                // are skipped.
                ar.Code = -1;
                ar.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Saved on every path, giving one text log entry per run.
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                Log.SaveLog("线上库存同步", sb.ToString());
            }
            return ar;
        }

        /// <summary>
        /// One pass for the given barcodes. Stock comes as a DataSet, no per-location note is built
        /// and there is only one per-SKU interface.
        /// </summary>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {

            #region 调整库存

            var dt = new DataTable();
            dt.Columns.Add("WebBarcodeNum");//标识商品编码
            dt.Columns.Add("WebQuantity");
            dt.Columns.Add("Barcode");

            Tool tool = new Tool();
            // A negative Code from the order download throws and aborts the whole Upload.
            var _result = tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (_result.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + _result.Msg);
            }
            // Tables[0] supplies Quantity, LastSyncQuantity and WebQuantity for the comparison;
            // Tables[1] supplies extra Quantity values looked up by Barcode later.
            DataSet dsStock = _dalKS2_StockSync.GetKSStockDJ(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            DataTable dtStock = dsStock.Tables[0];
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtStock.Rows.Count.ToString()));

            // Mode 1 compares against the cached WebQuantity; other values compare against
            // LastSyncQuantity.
            int option = Torvoza.Core.ConvertService.ConvertToInt(new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, option));

            #region 判断是否需要推送
            List<DataRow> lstUpload = new List<DataRow>();
            foreach (DataRow row in dtStock.Rows)
            {
                int Quantity = Torvoza.Core.ConvertService.ConvertToInt(row["Quantity"]);
                int LastSyncQuantity = Torvoza.Core.ConvertService.ConvertToInt(row["LastSyncQuantity"]);
                if (option == 1)
                {
                    LastSyncQuantity = Torvoza.Core.ConvertService.ConvertToInt(row["WebQuantity"]);
                }

                // Clamping here affects only the comparison; the row keeps its negative value.
                if (Quantity < 0)
                {
                    Quantity = 0;
                }
                // The comparison uses only the first table's Quantity, and the second table's
                // amount is added later, only for rows already selected. With Quantity 5,
                // LastSyncQuantity 5 and an extra 2, the row is skipped.
                if (Quantity == LastSyncQuantity)
                {
                    continue;
                }

                lstUpload.Add(row);
            }
            #endregion
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), lstUpload.Count.ToString()));
            int successfulCount = 0;
            // Second table from GetKSStockDJ, searched by barcode for each selected row.
            DataTable dtOther = dsStock.Tables[1];
            foreach (DataRow row in lstUpload)
            {
                string Barcode = Torvoza.Core.ConvertService.ConvertToString(row["Barcode"]);
                string WebGoods_Name = Torvoza.Core.ConvertService.ConvertToString(row["WebGoods_Name"]);
                string WebGoods_No = Torvoza.Core.ConvertService.ConvertToString(row["WebGoods_No"]);
                string WebGoodsNum = Torvoza.Core.ConvertService.ConvertToString(row["WebGoodsNum"]);
                string WebBarCodeNum = Torvoza.Core.ConvertService.ConvertToString(row["WebBarcodeNum"]);
                int WebQuantity = Torvoza.Core.ConvertService.ConvertToInt(row["WebQuantity"]);

                int Quantity = Torvoza.Core.ConvertService.ConvertToInt(row["Quantity"]);
                // Quotes are doubled for the Select filter, so barcode A'1 becomes 'A''1'; only
                // the first match is used.
                DataRow[] rows = dtOther.Select(string.Format("Barcode = '{0}'", (Barcode ?? "").Replace("'", "''")));
                if (rows.Length > 0)
                {
                    // For example, a Quantity of 5 plus an extra 3 sends 8, and 8 is also what
                    // goes into dtUploadSucceed and into the log's UpdateQuantity.
                    Quantity += Torvoza.Core.ConvertService.ConvertToInt(rows[0]["Quantity"]);
                }
                bool success = UploadStock(_ksCustomerEx.KSCustomer_ID, Barcode, WebGoods_Name, WebGoods_No, WebGoodsNum,
                    WebBarCodeNum, WebQuantity, Quantity);
                if (success)
                {
                    DataRow dataRow = dtUploadSucceed.NewRow();
                    dataRow["WebBarcodeNum"] = WebBarCodeNum;//标识商品编码
                    // Clamped so the cache holds what was sent: a total of -1 is stored as 0.
                    dataRow["WebQuantity"] = Quantity < 0 ? 0 : Quantity;
                    dataRow["LastSyncQuantity"] = Quantity < 0 ? 0 : Quantity;
                    dataRow["Barcode"] = Barcode;
                    dtUploadSucceed.Rows.Add(dataRow);
                    successfulCount++;
                }
            }
            // Failures are selected minus succeeded minus retry rows. With 6 selected, 4 succeeded
            // and no retry rows, the log shows 2 failed.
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
            // The result carries only Barcode, which is all UpdateGoodsStatus receives.
            var dt = new DataTable();
            dt.Columns.Add("Barcode");
            foreach (DataRow row in dtAutoOnSale.Rows)
            {
                string Barcode = Torvoza.Core.ConvertService.ConvertToString(row["Barcode"]);
                string WebGoods_Name = Torvoza.Core.ConvertService.ConvertToString(row["WebGoods_Name"]);
                string WebGoods_No = Torvoza.Core.ConvertService.ConvertToString(row["WebGoods_No"]);
                string WebGoodsNum = Torvoza.Core.ConvertService.ConvertToString(row["WebGoodsNum"]);
                int WebQuantity = Torvoza.Core.ConvertService.ConvertToInt(row["WebQuantity"]);
                string WebBarCodeNum = Torvoza.Core.ConvertService.ConvertToString(row["WebBarCodeNum"]);

                // SKUs with no platform stock are skipped without a log record.
                if (WebQuantity <= 0)
                {
                    continue;
                }
                // Listing is done by WebBarCodeNum, the same number used for stock updates.
                var isSuccess = AutoOnSale(_ksCustomerEx.KSCustomer_ID, Barcode, WebGoods_Name, WebGoods_No, WebBarCodeNum, WebQuantity);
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
            string webGoods_No, string webBarcodeNum, int webQuantity)
        {

            // The log record starts as a success, is switched on failure and is saved in finally
            // on every path.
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
                // Puts the SKU on sale in the store's market identified by MarketID.
                response = _apiClient.UpdateSale(webBarcodeNum, _ksCustomerEx.MarketID);
                // A response that is not a JSON object makes this cast throw, and the catch logs
                // that as a failure.
                var jo = (JObject)JsonConvert.DeserializeObject(response);

                // Only code "0" counts as success. A missing code field throws on ToString and is
                // logged through the catch.
                if (jo["code"].ToString() != "0")
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "自动上架失败，原因：" + response;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their full text and returned as false, so the loop
                // continues with the next SKU.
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
            string webBarCodeNum, int webQuantity, int quantity)
        {
            // UpdateQuantity keeps the total before clamping, so a total of -2 is logged as -2
            // while 0 is sent.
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

            string response = string.Empty;
            try
            {

                // Clamped again because the caller passes the unclamped total.
                if (quantity < 0)
                {
                    quantity = 0;
                }
                // Sends the total for WebBarCodeNum in MarketID; the response is judged by its
                // code field, as in the listing call.
                response = _apiClient.UpdateSkuStock(webBarCodeNum, quantity, _ksCustomerEx.MarketID);
                var jo = (JObject)JsonConvert.DeserializeObject(response);
                if (jo["code"].ToString() != "0")
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "失败，原因：" + response;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Failures such as a non-object response or a missing code end here, with the
                // exception text in the log.
                stockLog.IsSuccess = false;
                stockLog.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                //记录同步库存日志
                _dalKS2_StockLog.SaveStockLogAsync(stockLog);
            }
        }
    }
}
