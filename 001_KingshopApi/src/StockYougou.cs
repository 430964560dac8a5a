/*
 * Pushes a shop's sellable stock to the Yougou platform one SKU at a time and records what was
 * sent. Upload is the entry point: it calls the table-level UploadStock, which downloads related
 * orders, computes local stock, keeps only rows whose quantity differs from the chosen reference,
 * and calls the per-SKU UploadStock for each of them. Rows the platform accepts are collected in a
 * shared table and written back to local online-goods data in one batch, followed by the last sync
 * time. One StringBuilder is passed through every step and saved as a single log entry, while each
 * SKU attempt gets its own log record.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using Kingshop.IApi;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using CommonExtend;

namespace Kingshop.Api
{
    public class StockYougou : Stock, IStock
    {
        private readonly GoodsYougou _goodsYougou;
        /// <summary>
        /// Client used for every per-SKU stock update call.
        /// </summary>
        private readonly Yougou.ApiClient _apiClient;

        /// <summary>
        /// The customer passed to the base keys every query, option and log below; the DAL members
        /// and _ksCustomerEx used in this class are inherited from Stock.
        /// </summary>
        public StockYougou(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _goodsYougou = new GoodsYougou(ksCustomerEx);
            _apiClient = new Yougou.ApiClient(ksCustomerEx);
        }

        public ApiResult Upload(System.Data.DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            // Accumulates SKUs the platform accepted across every round; it is written back only
            // once, after all rounds finish.
            System.Data.DataTable dtUploadSucceed = new System.Data.DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");//线上条码ID
            dtUploadSucceed.Columns.Add("WebQuantity");//线上条码比数
            dtUploadSucceed.Columns.Add("LastSyncQuantity");//最后一次同步条码比数
            dtUploadSucceed.Columns.Add("Barcode");//商品条形码，作为业务后用唯一识别

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]优购平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                //库存数据同步
                DataTable repeatDt = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                // Rows returned by UploadStock get up to three more rounds, and UpdateWebQuantity
                // is called with those rows before each round.
                int repeatCount = 3;
                while (repeatDt.Rows.Count > 0 && repeatCount > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), repeatDt.Rows.Count.ToString()));
                    int updateResult = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, repeatDt);
                    repeatDt = UploadStock(ref dtUploadSucceed, ref sb, repeatDt);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), repeatDt.Rows.Count.ToString()));
                    repeatCount--;
                }

                // Barcodes still left after the retries are listed in the trace, comma separated.
                if (repeatDt.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow dr in repeatDt.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }

                if (dtUploadSucceed.Rows.Count > 0)
                {
                    // An exception in any earlier step skips this write, so SKUs already accepted
                    // by the platform in that run are not recorded locally.
                    int count = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }

                //记录最后同步时间
                new KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.LastSyncTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // Code 1 means the run finished without an exception, even if some SKUs failed or
                // stayed unprocessed; only an exception yields -1.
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
                // Because this runs in finally, the trace is saved on both the success and the
                // exception path.
                Log.SaveLog("线上库存同步", sb.ToString());
            }
            return result;
        }


        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("WebBarcodeNum");//线上条码ID
            dt.Columns.Add("WebQuantity");//线上条码比数
            dt.Columns.Add("Barcode");//商品条形码，作为业务后用唯一识别
            Tool _tool = new Tool();
            ApiResult apiResult = _tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            // A negative code throws, which reaches Upload's catch, so no stock is computed or
            // pushed for this run.
            if (apiResult.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + apiResult.Msg);
            }
            //计算该店铺的相关组合装条码库存 
            DataTable allData = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), allData.Rows.Count.ToString()));
            // Mode 1 compares local stock with the platform's current WebQuantity; any other value
            // compares it with LastSyncQuantity.
            int serverConvertType = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, serverConvertType));
            List<DataRow> allUploadStock = new List<DataRow>();
            foreach (DataRow row in allData.Rows)
            {
                int quantity = ConvertService.ConvertToInt(row["Quantity"]);//KS可售库存
                int webQuantity = ConvertService.ConvertToInt(row["LastSyncQuantity"]);//最后一次同步库存
                if (serverConvertType == 1)
                {
                    //店铺当前库存为准
                    webQuantity = ConvertService.ConvertToInt(row["WebQuantity"]);//线上当前库存
                }
                // Negative local stock counts as zero when comparing: Quantity -3 against a
                // reference of 0 is unchanged and skipped, while Quantity 5 against WebQuantity 7
                // in mode 1 is queued.
                if (quantity < 0)
                {
                    quantity = 0;
                }

                if (quantity == webQuantity)
                {
                    //未处理，因为没有变化的库存不需要更新。
                }
                else
                {
                    allUploadStock.Add(row);
                }
            }
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), allUploadStock.Count.ToString()));
            //开始处理
            int successCount = 0;
            foreach (DataRow row in allUploadStock)
            {
                string barcode = ConvertService.ConvertToString(row["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(row["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(row["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(row["WebGoodsNum"]);
                string webBarCodeNum = ConvertService.ConvertToString(row["WebBarcodeNum"]);
                int webQuantity = ConvertService.ConvertToInt(row["WebQuantity"]);
                int quantity = ConvertService.ConvertToInt(row["Quantity"]);
                // The raw Quantity is passed on; the overload clamps it to zero before calling the
                // API.
                bool isSuccess = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarCodeNum, webQuantity, quantity);
                if (isSuccess)
                {
                    DataRow newRow = dtUploadSucceed.NewRow();
                    newRow["WebBarcodeNum"] = webBarCodeNum;
                    // Both columns store the clamped value that was actually sent, so -2 is stored
                    // as 0.
                    newRow["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    newRow["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    newRow["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(newRow);
                    successCount++;
                }
            }
            // Failures are counted as queued rows minus successes minus rows returned for retry.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(), successCount.ToString(), (allUploadStock.Count - successCount - dt.Rows.Count).ToString(), dt.Rows.Count.ToString()));
            return dt;
        }

        /// <summary>
        /// The log record starts as a success and is overwritten on failure; the finally block
        /// saves it on every path, including both early returns. UpdateQuantity keeps the unclamped
        /// value, while the API receives the value clamped to zero.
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
            stockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
            stockLog.UpdateQuantity = quantity;
            stockLog.WebGoods_Name = webGoods_Name;
            stockLog.WebGoods_No = webGoods_No;
            string result = string.Empty;
            try
            {
                if (quantity < 0)
                {
                    quantity = 0;
                }
                result = _apiClient.UpdateSkuStock(barcode, quantity, webQuantity);

                // Acceptance is judged by text: any response containing error_response counts as a
                // failure, and the whole response is kept as the reason.
                if (result.Contains("error_response"))
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "失败，原因：" + result;
                    return false;
                }
               
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from the API call are absorbed here, so one failing SKU does not stop
                // the remaining SKUs in the caller's loop.
                stockLog.IsSuccess = false;
                stockLog.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                _dalKS2_StockLog.SaveStockLogAsync(stockLog);
            }
        }
    }
}
