/*
 * Pushes a customer's local stock quantities for store SKUs to an online platform through
 * ApiClient, then records what was sent. Upload is the entry point. It runs the private
 * UploadStock pass, which first downloads related orders, then reads computed stock, drops
 * unchanged SKUs, delists goods with no stock left and sends each new quantity. Upload retries
 * leftover rows up to three times, writes the successful quantities back, and lists goods again
 * when an option flag is set. Each single-item upload, delisting and listing call saves a
 * KS2_StockLog entry in a finally block, and one StringBuilder log is shared by every step and
 * saved once at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingshop.Api.KaoLa;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using CommonExtend;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Api
{
    /// <summary>
    /// Builds on the Stock base class, which supplies _ksCustomerEx, IsAutoUpdate and the DAL
    /// objects used here, because this class does not declare them.
    /// </summary>
    public class StockKaoLa : Stock, Kingshop.IApi.IStock
    {
        /// <summary>
        /// Created once per instance from the same customer record and shared by every platform
        /// call below.
        /// </summary>
        readonly ApiClient _apiClient;

        public StockKaoLa(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            this._apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// Returns Code 1 when every step finishes, or Code -1 with the exception message when any
        /// step throws; the text log is saved in finally in both cases.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult _ar = new ApiResult();
            // Passed by ref into each UploadStock pass and appended to, so it gathers successes
            // from the first pass and from all retries.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("Barcode");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]考拉平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                // The first pass covers the caller's barcodes; whatever rows it returns become the
                // input of the retries.
                DataTable dtMissingTrades = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                // Retry budget: at most three more passes, and the loop stops early once no rows
                // are left.
                int i = 3;
                while (dtMissingTrades.Rows.Count > 0 && i > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtMissingTrades.Rows.Count.ToString()));
                    // The leftover rows' quantities are written back before the next pass reads
                    // stock again for only those rows.
                    int count = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtMissingTrades);
                    dtMissingTrades = UploadStock(ref dtUploadSucceed, ref sb, dtMissingTrades);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtMissingTrades.Rows.Count.ToString()));
                    i--;
                }
                // Barcodes still left after the retries are only written to the log; they do not
                // change the result code.
                if (dtMissingTrades.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow dr in dtMissingTrades.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    // Runs once after all passes and stores each uploaded quantity as that SKU's
                    // web quantity.
                    int count = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }


                if (dtUploadSucceed.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));
                    DataSet ds = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                    // The settings are read from two tables. Rows in both are required, and the
                    // flag itself is read from the first row of Tables[1].
                    if (ds.Tables[0].Rows.Count > 0 && ds.Tables[1].Rows.Count > 0 && ds.Tables[1].Rows[0]["AutoOnSale"].ConvertToBool())
                    {

                        // Only goods among the uploaded rows are candidates for listing; the DAL
                        // query returns which of them to list.
                        DataTable dtAutoOnSale = _dalKS2_OnlineGoods.GetWebGoodsNumInStock(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtAutoOnSale.Rows.Count.ToString()));
                        if (dtAutoOnSale.Rows.Count > 0)
                        {
                            // Only barcodes whose listing call succeeded come back, so only their
                            // status is updated.
                            DataTable dtOnSale = ItemListing(dtAutoOnSale);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个", Utils.DateTimeNowString(), dtOnSale.Rows.Count.ToString()));
                            int count = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dtOnSale);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }
                }
                // Reached only if nothing above threw, so the last-sync time is not saved for a
                // failed run.
                new KS2_Options().SaveOptions(this._ksCustomerEx.KSCustomer_ID, EOptionsKey.UpdateStock, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                _ar.Code = 1;
            }
            catch (Exception ex)
            {
                // The exception is turned into the result here instead of being rethrown.
                _ar.Code = -1;
                _ar.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                Log.SaveLog("线上库存同步", sb.ToString());
            }

            return _ar;
        }

        /// <summary>
        /// 同步库存
        /// </summary>
        /// <param name="dtUploadSucceed"></param>
        /// <param name="sb"></param>
        /// <param name="dtBarcode"></param>
        /// <returns></returns>
        DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            // Has the same three columns as dtUploadSucceed, because Upload feeds the returned
            // table back in as the barcode list for a retry.
            DataTable dtMissingTrades = new DataTable();
            dtMissingTrades.Columns.Add("WebBarcodeNum");
            dtMissingTrades.Columns.Add("WebQuantity");
            dtMissingTrades.Columns.Add("Barcode");
            //下载相关订单
            Kingshop.Api.Tool tool = new Tool();
            // Orders are downloaded before stock is computed; a negative result code aborts the
            // whole sync through the exception, which Upload catches.
            ApiResult result = tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (result.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + result.Msg);
            }

            DataTable dtStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtStock.Rows.Count.ToString()));
            // With mode 1 the new quantity is compared with the platform's WebQuantity; with any
            // other value it is compared with LastSyncQuantity.
            int mode = new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode").ConvertToInt();
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, mode));

            List<DataRow> rows = new List<DataRow>();
            foreach (DataRow dr in dtStock.Rows)
            {
                int quantity = dr["Quantity"].ConvertToInt();
                int lastSyncQuantity = dr["LastSyncQuantity"].ConvertToInt();
                if (mode == 1)//比较接口实际库存
                {
                    lastSyncQuantity = dr["WebQuantity"].ConvertToInt();
                }
                // Negative stock counts as 0 when comparing, so Quantity -3 against a previous 0
                // is treated as unchanged and skipped.
                if (quantity < 0)
                {
                    quantity = 0;
                }
                if (quantity == lastSyncQuantity)//实际库存数量没有变化
                {
                    continue;
                }

                rows.Add(dr);
            }

            //自动下架
            ItemDelisting(ref rows);

            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), rows.Count.ToString()));
            int m = 0;
            foreach (DataRow dr in rows)
            {
                string barcode = dr["Barcode"].ConvertToString();
                string webGoods_Name = dr["WebGoods_Name"].ConvertToString();
                string webGoods_No = dr["WebGoods_No"].ConvertToString();
                string webGoodsNum = dr["WebGoodsNum"].ConvertToString();
                string webBarCodeNum = dr["WebBarcodeNum"].ConvertToString();
                int webQuantity = dr["WebQuantity"].ConvertToInt();
                int quantity = dr["Quantity"].ConvertToInt();
                int onlineQuantity;
                // Reads the platform's current stock for each SKU, and the larger value is
                // uploaded: local 5 and online 8 sends 8.
                int i = _apiClient.GetOnLineStockBySkuKey(webBarCodeNum, out onlineQuantity);
                if (onlineQuantity > quantity)
                {
                    quantity = onlineQuantity;
                }

                bool succeed = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarCodeNum, webQuantity, quantity);
                if (succeed)
                {
                    DataRow drSucceed = dtUploadSucceed.NewRow();
                    drSucceed["WebBarcodeNum"] = webBarCodeNum;
                    // Records the quantity actually sent, after the comparison with online stock,
                    // so Upload later stores that value.
                    drSucceed["WebQuantity"] = quantity;
                    drSucceed["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(drSucceed);
                    m++;
                }
            }
            // The failure count is the changed rows minus the successes and minus the rows left
            // for a retry.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个",
                                         Utils.DateTimeNowString(),
                                         m.ToString(),
                                         (rows.Count - m - dtMissingTrades.Rows.Count).ToString(),
                                         dtMissingTrades.Rows.Count.ToString()));
            return dtMissingTrades;
        }

        /// <summary>
        /// Sends one SKU quantity and returns false when the reply contains "error_response" or the
        /// call throws. The log is still saved on each early return, because the save is in
        /// finally.
        /// </summary>
        bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity)
        {
            KS2_StockLog log = new KS2_StockLog();
            log.Barcode = barcode;
            log.FailMessage = "成功";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            // OnlineQuantity holds the previous web quantity, and UpdateQuantity holds the target
            // being sent.
            log.OnlineQuantity = webQuantity;
            log.SyncType = this.IsAutoUpdate ? "自动" : "手工";
            log.UpdateQuantity = quantity;
            log.WebGoods_Name = webGoods_Name;
            log.WebGoods_No = webGoods_No;

            string contentResult = String.Empty;

            try
            {
                // Negative values are clamped again, so the API never receives a quantity below 0.
                if (quantity < 0)
                {
                    quantity = 0;
                }
                contentResult = _apiClient.UpdateOnLineStock(webBarCodeNum, quantity);
                if (contentResult.Contains("error_response"))
                {
                    log.IsSuccess = false;
                    log.FailMessage = "失败，原因：" + contentResult;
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
        /// Groups the rows by WebGoodsNum and keeps a positive quantity once one is seen, so a
        /// goods id is a candidate only if none of its changed SKUs has Quantity above 0. For
        /// example, SKU quantities 0, 4, 0 leave 4, and nothing is delisted. The DAL then narrows
        /// the candidates, and the returned count is the number of goods the DAL confirmed, not the
        /// number of delistings that succeeded.
        /// </summary>
        int ItemDelisting(ref List<DataRow> rows)
        {
            int m = 0;
            string WebGoodsNum;
            List<string> list = new List<string>();
            Dictionary<string, int> dic = new Dictionary<string, int>();
            foreach (DataRow dr in rows)
            {
                WebGoodsNum = dr["WebGoodsNum"].ConvertToString();
                if (dic.ContainsKey(WebGoodsNum))
                {
                    if (dic[WebGoodsNum] > 0)//大于0，表示已经存在一个库存大于0的SKU
                        continue;
                }
                // Raw quantities are used here without clamping, so negative stock also counts as
                // none.
                dic[WebGoodsNum] = dr["Quantity"].ConvertToInt();
            }
            foreach (KeyValuePair<string, int> dr in dic)
            {
                if (dr.Value > 0)
                    continue;
                list.Add(dr.Key);
            }
            if (list.Count > 0)
            {
                DataTable table = new DataTable();
                table.Columns.Add("WebGoodsNum");
                table.Columns.Add("WebBarcodeNum");
                // Every changed SKU row of each candidate goods id is passed on, so the DAL sees
                // all of that goods' SKUs.
                foreach (DataRow dr in rows)
                {
                    WebGoodsNum = dr["WebGoodsNum"].ConvertToString();
                    if (list.Contains(WebGoodsNum))
                    {
                        DataRow row = table.NewRow();
                        row["WebGoodsNum"] = WebGoodsNum;
                        row["WebBarcodeNum"] = dr["WebBarcodeNum"];
                        table.Rows.Add(row);
                    }
                }
                DataTable dtAutoOnSale = _dalKS2_OnlineGoods.GetNoQuantityWebGoodsNum(_ksCustomerEx.KSCustomer_ID, table);
                // The list is reused and now holds only the goods ids that the DAL returned.
                list.Clear();
                foreach (DataRow dr in dtAutoOnSale.Rows)
                {
                    list.Add(dr["WebGoodsNum"].ConvertToString());
                }
                m = list.Count;
            }
            if (m > 0)
            {
                foreach (string item in list)
                {
                    ItemDelisting(_ksCustomerEx.KSCustomer_ID, item);
                }
            }
            return m;
        }

        /// <summary>
        /// Delists one goods id; any non-empty reply from the client counts as a failure and is
        /// stored in the log.
        /// </summary>
        bool ItemDelisting(string ksCustomer_ID, string webGoodsNum)
        {
            KS2_StockLog log = new KS2_StockLog();
            log.Barcode = string.Empty;
            log.FailMessage = "自动下架成功!";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            // Delisting is logged per goods id, with an empty barcode and a zero online quantity.
            log.OnlineQuantity = 0;
            log.SyncType = this.IsAutoUpdate ? "自动" : "手工";
            log.WebGoods_Name = String.Empty;
            log.WebGoods_No = webGoodsNum;
            try
            {
                string contentResult = String.Empty;
                contentResult = _apiClient.ItemDelisting(webGoodsNum);
                if (!string.IsNullOrEmpty(contentResult))
                {
                    log.IsSuccess = false;
                    log.FailMessage = "自动下架失败，原因：" + contentResult;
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
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
        }

        /// <summary>
        /// Lists goods again row by row, skipping rows whose WebQuantity is 0 or less, and returns
        /// the barcodes that succeeded.
        /// </summary>
        DataTable ItemListing(DataTable dtAutoOnSale)
        {
            DataTable dtOnSale = new DataTable();
            dtOnSale.Columns.Add("Barcode");
            foreach (DataRow dr in dtAutoOnSale.Rows)
            {
                string barcode = dr["Barcode"].ConvertToString();
                string webGoods_Name = dr["WebGoods_Name"].ConvertToString();
                string webGoods_No = dr["WebGoods_No"].ConvertToString();
                string webGoodsNum = dr["WebGoodsNum"].ConvertToString();
                int webQuantity = dr["WebQuantity"].ConvertToInt();
                if (webQuantity <= 0)//有库存，才上架
                    continue;

                // The call is keyed by webGoodsNum, so several rows of the same goods each make
                // their own listing call.
                bool succeed = ItemListing(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webQuantity);
                if (succeed)
                {
                    DataRow row = dtOnSale.NewRow();
                    row["Barcode"] = barcode;
                    dtOnSale.Rows.Add(row);
                }
            }
            return dtOnSale;
        }

        /// <summary>
        /// Lists one goods id; a reply other than an empty string counts as a failure, and the log
        /// is saved in finally either way.
        /// </summary>
        bool ItemListing(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, int webQuantity)
        {
            KS2_StockLog log = new KS2_StockLog();
            log.Barcode = barcode;
            log.FailMessage = "自动上架成功!";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            log.OnlineQuantity = webQuantity;
            log.SyncType = this.IsAutoUpdate ? "自动" : "手工";
            log.WebGoods_Name = webGoods_Name;
            log.WebGoods_No = webGoods_No;

            string contentResult = String.Empty;
            try
            {
                string result = _apiClient.ItemListing(webGoodsNum);
                if (result != string.Empty)
                {
                    log.IsSuccess = false;
                    log.FailMessage = string.Format("自动上架失败，原因：{0} ", result);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                log.IsSuccess = false;
                log.FailMessage = "自动上架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
        }
    }
}
