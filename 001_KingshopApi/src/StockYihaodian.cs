/*
 * Pushes computed stock quantities for one shop's SKUs to the Yihaodian platform. When the shop's
 * options allow it, it also puts accepted items with stock back on sale. Upload drives a batch
 * pass that downloads related orders, reads stock, keeps rows whose quantity differs from the
 * value the comparison-mode option selects, and sends each through the per-SKU UploadStock
 * overload. Accepted rows gather in one table that feeds both the online-goods quantity update and
 * the auto-on-sale step. Every per-SKU upload and every shelving call saves its own stock log
 * entry, and the run's text log is saved in Upload's finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using CommonExtend;
using Kingshop.Api.Yihaodian;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using Kingshop.IApi;

namespace Kingshop.Api
{
    /// <summary>
    /// The DAL objects, _ksCustomerEx and IsAutoUpdate used below come from the base Stock class.
    /// </summary>
    public class StockYihaodian : Stock, IStock
    {
        /// <summary>
        /// Serves both the stock calls and the shelving calls for this shop.
        /// </summary>
        private readonly ApiClient _apiClient;
        private readonly GoodsYihaodian _goodsYihaodian;

        public StockYihaodian(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
            _goodsYihaodian = new GoodsYihaodian(ksCustomerEx);
        }


        /// <summary>
        /// Returns Code 1 only when the stock pass, the write-back, the auto-on-sale step and the
        /// timestamp save all finish without an exception. A shelving call that fails is only
        /// logged. An exception thrown anywhere, including while reading the option tables, gives
        /// Code -1 and skips the timestamp save.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult apiResult = new ApiResult();

            // Accumulates accepted SKUs across the first pass and the retries. The same rows feed
            // both UpdateWebQuantity and the auto-on-sale lookup.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]一号店平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));

            try
            {
                var dtStock = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                // While the batch method returns pending rows, up to three more passes run. Each
                // pass writes the pending rows through UpdateWebQuantity before it uploads them
                // again.
                var uploadCount = 3;
                while (dtStock.Rows.Count > 0 && uploadCount > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtStock.Rows.Count.ToString()));
                    //更新上次操作数据
                    _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtStock);

                    dtStock = UploadStock(ref dtUploadSucceed, ref sb, dtStock);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtStock.Rows.Count.ToString()));
                    
                    uploadCount--;
                }

                // Pending barcodes are logged as a comma-separated list with a trailing comma.
                if (dtStock.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow dr in dtStock.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }

                if (dtUploadSucceed.Rows.Count > 0)
                {
                    _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }

                //判断是否需要自动上架
                if (dtUploadSucceed.Rows.Count>0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));
                    DataSet ds = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                    // Both option tables must have rows, and AutoOnSale in the first row of the
                    // second table must be true. Otherwise the log records that shelving is not
                    // needed. Indexing Tables[1] throws if the set has fewer than two tables,
                    // which ends the run as Code -1.
                    if (ds.Tables[0].Rows.Count > 0 && ds.Tables[1].Rows.Count > 0 && ConvertService.ConvertToBool(ds.Tables[1].Rows[0]["AutoOnSale"]))
                    {
                        // Candidates come from the accepted rows. AutoOnSale drops any with a web
                        // quantity of 0 or less and returns only the barcodes the platform
                        // shelved, which UpdateGoodsStatus then receives.
                        DataTable dtAutoOnSale = _dalKS2_OnlineGoods.GetWebBarCodeNumInStock(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtAutoOnSale.Rows.Count.ToString()));
                        if (dtAutoOnSale.Rows.Count > 0)
                        {
                            DataTable dt = AutoOnSale(dtAutoOnSale);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个", Utils.DateTimeNowString(), dt.Rows.Count.ToString()));
                            int count = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dt);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }
                }

                Kingshop.Dal.KS2_Options osOptions = new KS2_Options();
                // Saved only when the whole try block succeeded.
                osOptions.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_LastUploadStockTime, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;

                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                CommonExtend.Log.SaveLog("线上库存同步", sb.ToString());
            }

            return apiResult;
        }


        /// <summary>
        /// One pass: order download, stock calculation, change filter and per-SKU upload. Every
        /// success is appended to dtUploadSucceed, and the empty-shaped table is returned for
        /// Upload's retry loop.
        /// </summary>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            DataTable dtStock = new DataTable();
            dtStock.Columns.Add("WebBarcodeNum");
            dtStock.Columns.Add("WebQuantity");
            dtStock.Columns.Add("Barcode");

            Tool okTool = new Tool();
            //上传订单前先下载订单
            ApiResult apiResult = okTool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (apiResult.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + apiResult.Msg);
            }

            //计算库存数
            DataTable dtKSStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtKSStock.Rows.Count.ToString()));

            //最后比较方式(0-上次库存,1-线上库存)
            int lastCompareType = ConvertService.ConvertToInt(new Kingshop.Dal.KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, lastCompareType));

            List<DataRow> listStock = new List<DataRow>();
            foreach (DataRow row in dtKSStock.Rows)
            {
                int ksQTY = ConvertService.ConvertToInt(row["Quantity"]);
                int qlOldQTY = ConvertService.ConvertToInt(row["LastSyncQuantity"]);
                if (lastCompareType == 1)
                {
                    qlOldQTY = ConvertService.ConvertToInt(row["WebQuantity"]);
                }
                // Negative stock is compared as 0, so -2 against a stored 0 is skipped. Every
                // other row that differs becomes a candidate; there is no area filter.
                if (ksQTY < 0)
                {
                    ksQTY = 0;
                }
                if (ksQTY == qlOldQTY)
                {
                        continue;
                }
                
                listStock.Add(row);
            }
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), listStock.Count.ToString()));
            
            //S1.初始化web,1号店本来得直接更新库存，不需要判断超卖的
            int uploadSuccess = 0;
            IDictionary<string, int> comCycleNum = null;
            foreach (DataRow row in listStock)
            {
                string barcode = ConvertService.ConvertToString(row["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(row["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(row["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(row["WebGoodsNum"]);
                string webBarcodeNum = ConvertService.ConvertToString(row["WebBarcodeNum"]);
                // WebQuantity goes only into the log as the online quantity; the upload sends
                // Quantity.
                int webQuantity = ConvertService.ConvertToInt(row["WebQuantity"]);
                int quantity = ConvertService.ConvertToInt(row["Quantity"]);

                bool isSuccess = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarcodeNum,
                    webQuantity,
                    quantity);

                if (isSuccess)
                {
                    DataRow rowSucceed = dtUploadSucceed.NewRow();
                    rowSucceed["WebBarcodeNum"] = webBarcodeNum;
                    // The stored value is clamped the same way as the one that was sent, so -2 is
                    // saved as 0.
                    rowSucceed["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    rowSucceed["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    rowSucceed["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(rowSucceed);

                    uploadSuccess++;
                }
            }

            // The failed count is candidates minus successes minus pending rows. For example, 8
            // candidates and 6 successes give 2 failures.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个",
                Utils.DateTimeNowString(),
                uploadSuccess.ToString(),
                (listStock.Count - uploadSuccess - dtStock.Rows.Count).ToString(),
                dtStock.Rows.Count.ToString()));

            return dtStock;
        }


        /// <summary>
        /// Returns a one-column table of barcodes that the platform shelved. Rows with WebQuantity
        /// of 0 or less are skipped with no call and no log entry.
        /// </summary>
        private DataTable AutoOnSale(DataTable dtAutoOnSale)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Barcode");

            //判断条件
            //1.商品数量大于0

            foreach (DataRow row in dtAutoOnSale.Rows)
            {
                string barcode = ConvertService.ConvertToString(row["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(row["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(row["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(row["WebGoodsNum"]);
                int webQuantity = ConvertService.ConvertToInt(row["WebQuantity"]);
                string webBarCodeNum = ConvertService.ConvertToString(row["WebBarCodeNum"]);
                if (webQuantity <= 0)
                {
                    continue;
                }

                bool isAutoOnSale = AutoOnSale(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webQuantity,webBarCodeNum);
                if (isAutoOnSale)
                {
                    DataRow row1 = dt.NewRow();
                    row1["Barcode"] = barcode;
                    dt.Rows.Add(row1);
                }
            }

            return dt;
        }


        /// <summary>
        /// Calls ShelvesUp with the web barcode number. A response whose response.errorCount is
        /// above 0 counts as failure, and the raw response is stored as the failure message. The
        /// entry records WebQuantity as the online quantity and leaves UpdateQuantity unset.
        /// </summary>
        private bool AutoOnSale(string ksCustomer_ID,string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum,int webQuantity, string webBarCodeNum)
        {
            KS2_StockLog ks2_StockLog = new KS2_StockLog();
            ks2_StockLog.Barcode = barcode;
            ks2_StockLog.FailMessage = "自动上架成功!";
            ks2_StockLog.IsSuccess = true;
            ks2_StockLog.KSCustomer_ID = ksCustomer_ID;
            ks2_StockLog.LastUpdateTime = DateTime.Now;
            ks2_StockLog.OnlineQuantity = webQuantity;
            ks2_StockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
            ks2_StockLog.WebGoods_Name = webGoods_Name;
            ks2_StockLog.WebGoods_No = webGoods_No;
            
            string result = string.Empty;
            try
            {
                result = _apiClient.ShelvesUp(webBarCodeNum);
                // A response that is not a JSON object gives null through the as cast, and so does
                // a missing response member. Either one makes the indexer chain throw, and the
                // catch records a failure.
                Newtonsoft.Json.Linq.JObject resultData = Newtonsoft.Json.JsonConvert.DeserializeObject(result) as Newtonsoft.Json.Linq.JObject;
                if (ConvertService.ConvertToInt(resultData["response"]["errorCount"].ToString()) > 0)
                {
                    ks2_StockLog.IsSuccess = false;
                    ks2_StockLog.FailMessage = "自动上架失败，原因：" + result;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                ks2_StockLog.IsSuccess = false;
                ks2_StockLog.FailMessage = "自动上架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // Runs on every path, so each shelving attempt saves exactly one log entry with
                // its final success flag.
                _dalKS2_StockLog.SaveStockLogAsync(ks2_StockLog);
            }
        }


        /// <summary>
        /// Sends the clamped quantity keyed by the web barcode number. Success means UpdateSkuStock
        /// returned a JSON object whose response.errorCount is not above 0. Exceptions from the
        /// call or from parsing return false and log the exception text.
        /// </summary>
        private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum,
            int webQuantity, int quantity)
        {
            KS2_StockLog ks2_StockLog = new KS2_StockLog();
            ks2_StockLog.Barcode = barcode;
            ks2_StockLog.FailMessage = "成功";
            ks2_StockLog.IsSuccess = true;
            ks2_StockLog.KSCustomer_ID = ksCustomer_ID;
            ks2_StockLog.LastUpdateTime = DateTime.Now;
            ks2_StockLog.OnlineQuantity = webQuantity;
            ks2_StockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
            // Logged before the clamp below, so a computed -2 appears here as -2 while 0 is sent.
            ks2_StockLog.UpdateQuantity = quantity;
            ks2_StockLog.WebGoods_Name = webGoods_Name;
            ks2_StockLog.WebGoods_No = webGoods_No;

            string result = string.Empty;
            try
            {
                if (quantity < 0)
                {
                    quantity = 0;
                }

                result = _apiClient.UpdateSkuStock(webBarCodeNum, quantity);
                Newtonsoft.Json.Linq.JObject resultData = Newtonsoft.Json.JsonConvert.DeserializeObject(result) as Newtonsoft.Json.Linq.JObject;
                // For example, an errorCount of 0 counts as success, while 2 turns the raw
                // response text into the failure message.
                if (ConvertService.ConvertToInt(ConvertService.ConvertToString(resultData["response"]["errorCount"])) > 0)
                {
                    ks2_StockLog.IsSuccess = false;
                    ks2_StockLog.FailMessage = "失败，原因：" + result;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                ks2_StockLog.IsSuccess = false;
                ks2_StockLog.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // One log entry per attempt, saved after the success flag and message are final.
                _dalKS2_StockLog.SaveStockLogAsync(ks2_StockLog);
            }
        }
    }
}
