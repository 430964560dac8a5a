/*
 * Pushes computed stock quantities for one shop's SKUs to the Suning platform and can then put
 * goods back on sale. Upload creates a shared success table and log buffer, then runs the private
 * UploadStock pass. That pass downloads related orders, loads computed stock, picks the rows whose
 * quantity differs from a comparison value, and sends each one through the per-SKU UploadStock
 * call. Accepted rows are written back as web quantities. If the shop's options enable AutoOnSale,
 * in-stock goods are then shelved. Each per-SKU call saves a stock log entry, and the whole run is
 * saved as one text log when it ends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Linq;
using Kingshop.IApi;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using CommonExtend;
using Kingshop.Api.Suning;
using Kingshop.Dal;

namespace Kingshop.Api
{
    /// <summary>
    /// Suning implementation of IStock. The customer record, the data-access objects and the
    /// IsAutoUpdate flag used below are inherited from Stock.
    /// </summary>
    public class StockSuning : Stock, IStock
    {
        /// <summary>
        /// Makes the Suning stock-update and shelving calls. It is built from the same customer
        /// record, so every call targets that shop.
        /// </summary>
        private readonly ApiClient _apiClient;
        private readonly GoodsSuning _goodsSuning;

        ///<summary>
        ///构造函数
        ///</summary>
        public StockSuning(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
            _goodsSuning = new GoodsSuning(ksCustomerEx);
        }

        /// <summary>
        /// Returns Code 1 when the whole run finishes and Code -1 with the exception message when
        /// any step throws. dtBarcode limits which barcodes are considered; it goes to both the
        /// order download and the stock lookup.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();

            // Collects the SKUs Suning accepted. It is passed by ref, so every pass appends to
            // this one table, and its columns are the ones UpdateWebQuantity receives later.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");

            StringBuilder sb = new StringBuilder();
            // The log buffer is also passed by ref into each UploadStock pass, so all passes write
            // into one block.
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]苏宁平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                DataTable dtUploadFail = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                // While the previous pass returned rows, up to three more passes run. Before each
                // pass, UpdateWebQuantity is called with those rows, and the pass then works on
                // only those rows. Whatever is still returned after the third extra pass is listed
                // by barcode below.
                int uploadCount = 3;
                while (dtUploadFail.Rows.Count > 0 && uploadCount > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtUploadFail.Rows.Count.ToString()));
                    int updateCount = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadFail);
                    dtUploadFail = UploadStock(ref dtUploadSucceed, ref sb, dtUploadFail);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtUploadFail.Rows.Count.ToString()));
                    uploadCount--;
                }
                if (dtUploadFail.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow dr in dtUploadFail.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }
                // Each success row holds the quantity just sent as both WebQuantity and
                // LastSyncQuantity, so the next run compares against what Suning now holds.
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    int updateCount = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }
                //自动上架
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));
                    var ds = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                    // Auto on-sale runs only when the options query returns rows in table 0 and
                    // the first row of table 1 has AutoOnSale set; an empty table 1 skips it.
                    if (ds.Tables[0].Rows.Count > 0 && ds.Tables[1].Rows.Count > 0 && ds.Tables[1].Rows[0]["AutoOnSale"].ConvertToBool())
                    {
                        // GetWebGoodsNumInStock is given the accepted rows and returns the goods
                        // to shelve. AutoOnSale still skips any of these rows whose WebQuantity is
                        // zero or less.
                        var dtAutoOnSale = _dalKS2_OnlineGoods.GetWebGoodsNumInStock(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtAutoOnSale.Rows.Count.ToString()));
                        if (dtAutoOnSale.Rows.Count > 0)
                        {
                            var dtAutoOnSaleSucceed = AutoOnSale(dtAutoOnSale);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个", Utils.DateTimeNowString(), dtAutoOnSaleSucceed.Rows.Count.ToString()));
                            // Only barcodes that were shelved successfully are passed to
                            // UpdateGoodsStatus.
                            var updateCount = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dtAutoOnSaleSucceed);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }

                }

                // The last-upload time is stored only when the run reached this point without
                // throwing.
                new KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_LastUploadStockTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                result.Code = 1;
            }
            catch (Exception ex)
            {
                // Any exception, including an order download error raised in UploadStock, ends the
                // run here. The later write-back, shelving and timestamp steps are then skipped,
                // so rows collected in the success table so far are not written back.
                result.Code = -1;
                result.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                // This step sits in finally, so the log text is saved for successful and failed
                // runs alike.
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                //保存同步库存日志
                Log.SaveLog("线上库存同步", sb.ToString());
            }
            return result;
        }

        /// <summary>
        /// One sync pass. It downloads related orders first, then loads computed stock for the
        /// given barcodes, selects the changed rows and sends each one. It returns a table with
        /// WebBarcodeNum, WebQuantity and Barcode columns, and Upload uses that table to decide
        /// whether to run further passes.
        /// </summary>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            DataTable dtUploadFail = new DataTable();
            dtUploadFail.Columns.Add("WebBarcodeNum");
            dtUploadFail.Columns.Add("WebQuantity");
            dtUploadFail.Columns.Add("Barcode");
            Tool tool = new Tool();
            var resultDown = tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            // A negative Code from the order download aborts the pass by throwing, and Upload
            // reports this as Code -1.
            if (resultDown.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + resultDown.Msg);
            }
            var dtStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID,dtBarcode);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtStock.Rows.Count.ToString()));
            // When this option is 1, each row is compared against the platform's WebQuantity; any
            // other value compares it against LastSyncQuantity.
            int isUpdateMode = new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode").ConvertToInt();
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, isUpdateMode));
            List<DataRow> drs = new List<DataRow>();
            foreach (DataRow dr in dtStock.Rows)
            {
                int Quantity = dr["Quantity"].ConvertToInt();
                int LastSyncQuantity = dr["LastSyncQuantity"].ConvertToInt();
                if (isUpdateMode == 1)
                {
                    LastSyncQuantity = dr["WebQuantity"].ConvertToInt(); //使用平台库存比较更新
                }
                // Negative computed stock is clamped to 0 before comparing. For example, Quantity
                // -3 against a baseline of 0 counts as unchanged and is not sent.
                if (Quantity < 0)
                {
                    Quantity = 0;
                }
                // Example: with Quantity 5 and LastSyncQuantity 5 in mode 0, the row is skipped.
                // In mode 1 with WebQuantity 2, the row is selected because 5 differs from 2.
                if (Quantity == LastSyncQuantity)
                {
                    //不需要更新
                }
                else
                {
                    drs.Add(dr);
                }
            }
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), drs.Count.ToString()));
            int executionSucceedCount = 0;
            foreach (DataRow dr in drs)
            {
                var barcode = dr["Barcode"].ConvertToString();
                var webGoods_Name = dr["WebGoods_Name"].ConvertToString();
                var webGoods_No = dr["WebGoods_No"].ConvertToString();
                var webGoodsNum = dr["WebGoodsNum"].ConvertToString();
                var webBarCodeNum = dr["WebBarcodeNum"].ConvertToString();
                var webQuantity = dr["WebQuantity"].ConvertToInt();
                // Quantity is read from the row again here, so it can still be negative; the
                // per-SKU call and the success row each clamp it separately.
                var quantity = dr["Quantity"].ConvertToInt();

                var result = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarCodeNum, webQuantity, quantity);
                if (result)
                {
                    DataRow newDr = dtUploadSucceed.NewRow();
                    newDr["WebBarcodeNum"] = webBarCodeNum;
                    // Stored values are clamped to 0 to match the quantity actually sent to
                    // Suning.
                    newDr["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    newDr["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    newDr["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(newDr);
                    executionSucceedCount++;
                }
            }
            // The middle figure is the selected count minus successes minus the rows returned. For
            // example, 10 selected, 8 succeeded and 0 returned logs 2.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(), executionSucceedCount.ToString(), (drs.Count - executionSucceedCount - dtUploadFail.Rows.Count).ToString(), dtUploadFail.Rows.Count.ToString()));
            return dtUploadFail;
        }

        /// <summary>
        /// Shelves each row whose WebQuantity is positive and returns a one-column table holding
        /// only the barcodes that shelved successfully.
        /// </summary>
        private DataTable AutoOnSale(DataTable dtAutoOnSale)
        {
            DataTable dtAutoOnSaleSucceed = new DataTable();
            dtAutoOnSaleSucceed.Columns.Add("Barcode");
            foreach (DataRow dr in dtAutoOnSale.Rows)
            {
                var barcode = dr["Barcode"].ConvertToString();
                var webGoods_Name = dr["WebGoods_Name"].ConvertToString();
                var webGoods_No = dr["WebGoods_No"].ConvertToString();
                var webGoodsNum = dr["WebGoodsNum"].ConvertToString();
                var webQuantity = dr["WebQuantity"].ConvertToInt();

                if (webQuantity <= 0)
                {
                    continue;
                }
                var result = AutoOnSale(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webQuantity);
                if (result)
                {
                    DataRow newDr = dtAutoOnSaleSucceed.NewRow();
                    newDr["Barcode"] = barcode;
                    dtAutoOnSaleSucceed.Rows.Add(newDr);
                }
            }
            return dtAutoOnSaleSucceed;
        }

        /// <summary>
        /// Shelves one product by WebGoodsNum. The log starts out marked as success and is switched
        /// to failure when the call fails; finally saves it on every path, including the early
        /// returns.
        /// </summary>
        private bool AutoOnSale(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, int webQuantity)
        {
            KS2_StockLog stockLog = new KS2_StockLog();
            stockLog.Barcode = barcode;
            stockLog.FailMessage = "自动上架成功!";
            stockLog.IsSuccess = true;
            stockLog.KSCustomer_ID = ksCustomer_ID;
            stockLog.LastUpdateTime = DateTime.Now;
            stockLog.OnlineQuantity = webQuantity;
            stockLog.SyncType = this.IsAutoUpdate ? "自动" : "手工";
            stockLog.WebGoods_Name = webGoods_Name;
            stockLog.WebGoods_No = webGoods_No;
            String resultApi = String.Empty;
            try
            {
                resultApi = _apiClient.ShelvesAdd(webGoodsNum);
                // A response string containing sn_error counts as a failure, as does any exception
                // caught below.
                if (resultApi.Contains("sn_error"))
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "自动上架失败，原因：" + resultApi;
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
            finally
            {
                _dalKS2_StockLog.SaveStockLogAsync(stockLog);
            }
        }

        /// <summary>
        /// Sends one SKU's quantity by WebBarcodeNum. UpdateQuantity is recorded before clamping,
        /// so a computed -2 is logged as -2 even though 0 is sent.
        /// </summary>
        private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity)
        {
            KS2_StockLog stockLog = new KS2_StockLog();
            stockLog.Barcode = barcode;
            stockLog.FailMessage = "成功";
            stockLog.IsSuccess = true;
            stockLog.KSCustomer_ID = ksCustomer_ID;
            stockLog.LastUpdateTime = DateTime.Now;
            stockLog.OnlineQuantity = webQuantity;
            stockLog.SyncType = this.IsAutoUpdate ? "自动" : "手工";
            stockLog.UpdateQuantity = quantity;
            stockLog.WebGoods_Name = webGoods_Name;
            stockLog.WebGoods_No = webGoods_No;
            String resultApi = String.Empty;
            try
            {
                if (quantity < 0) quantity = 0;//如果计算后库存为负数，在苏宁上修改库存为0
                resultApi = _apiClient.UpdateSkuStock(webBarCodeNum, quantity);
                // The same sn_error text check as in shelving decides success. On failure, the raw
                // response is appended to the log message.
                if (resultApi.Contains("sn_error"))
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "失败，原因：" + resultApi;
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
                // The log is saved whether the call succeeded, returned an error text or threw, so
                // every SKU sent leaves one stock log entry.
                _dalKS2_StockLog.SaveStockLogAsync(stockLog);
            }
        }

    }
}
