/*
 * Pushes computed stock quantities for one shop's SKUs to the YinTai platform. Upload runs a batch
 * pass that downloads related orders, reads stock, filters rows by the comparison-mode option, and
 * uploads each remaining SKU. It repeats the pass for any pending rows up to three times, then
 * writes accepted quantities back and saves the last-upload time. Each per-SKU call saves its own
 * stock log entry. The whole run's text log is saved in Upload's finally block whether or not an
 * exception occurred.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using CommonExtend;
using Kingshop.Api.YinTai;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api
{
    /// <summary>
    /// The DAL objects, _ksCustomerEx and IsAutoUpdate used below come from the base Stock class.
    /// </summary>
    public class StockYinTai : Stock, IStock
    {
        private readonly ApiClient _apiClient;
        private readonly GoodsYinTai _goodsYinTai;

        public StockYinTai(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
            _goodsYinTai = new GoodsYinTai(ksCustomerEx);
        }


        /// <summary>
        /// Returns Code 1 when no exception escapes the run, and Code -1 with the exception message
        /// otherwise. A SKU that fails shows only in the logs.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult apiResult = new ApiResult();

            // Accepted SKUs from every pass gather here and are written back once, after the retry
            // loop.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]银泰平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));

            try
            {
                var dtStock = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                // While pending rows come back, up to three more passes run. Each pass first
                // writes those rows through UpdateWebQuantity.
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

                // Pending barcodes are logged comma-separated, with a trailing comma.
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
                // The last-upload time is saved only on a run with no exception.
                Kingshop.Dal.KS2_Options osOptions = new KS2_Options();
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
        /// One pass that appends every accepted SKU to dtUploadSucceed and returns the empty-shaped
        /// pending table the retry loop checks.
        /// </summary>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            DataTable dtStock = new DataTable();
            dtStock.Columns.Add("WebBarcodeNum");
            dtStock.Columns.Add("WebQuantity");
            dtStock.Columns.Add("Barcode");

            //上传订单前先下载订单
            Tool okTool = new Tool();
            // Stock is read only after related orders are downloaded. A negative result aborts the
            // pass with an exception.
            ApiResult apiResult = okTool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (apiResult.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + apiResult.Msg);
            }

            //获取线上商品的库存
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
                if (lastCompareType == 1)//如果是线上库存模式
                {
                    qlOldQTY = ConvertService.ConvertToInt(row["WebQuantity"]);
                }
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

            //S1.初始化web
            int uploadSuccess = 0;
            foreach (DataRow row in listStock)
            {
                string barcode = ConvertService.ConvertToString(row["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(row["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(row["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(row["WebGoodsNum"]);
                string webBarcodeNum = ConvertService.ConvertToString(row["WebBarcodeNum"]);
                // WebQuantity is passed only for the log's online quantity.
                int webQuantity = ConvertService.ConvertToInt(row["WebQuantity"]);
                int quantity = ConvertService.ConvertToInt(row["Quantity"]);
                
                bool isSuccess = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarcodeNum,
                    webQuantity,
                    quantity);

                if (isSuccess)
                {
                    DataRow rowSucceed = dtUploadSucceed.NewRow();
                    rowSucceed["WebBarcodeNum"] = webBarcodeNum;
                    // Stores the same clamped value that was sent, so -4 is saved as 0.
                    rowSucceed["WebQuantity"] = Math.Max(quantity, 0);
                    rowSucceed["LastSyncQuantity"] = Math.Max(quantity, 0);
                    rowSucceed["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(rowSucceed);

                    uploadSuccess++;

                }
            }

            // The failed count is candidates minus successes minus pending rows. For example, 5
            // candidates and 5 successes give 0 failures.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个",
                Utils.DateTimeNowString(),
                uploadSuccess.ToString(),
                (listStock.Count - uploadSuccess - dtStock.Rows.Count).ToString(),
                dtStock.Rows.Count.ToString()));

            return dtStock;
        }



        /// <summary>
        /// The platform call is keyed by barcode, and success requires the response's isSuccessful
        /// field. Any exception, including one from parsing, returns false with the exception text
        /// in the log.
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
            // Logged before the clamp below, so a computed -4 is recorded as -4 while 0 is sent.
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

                result = _apiClient.InventorySync(barcode, quantity, "1");
                // The direct cast throws when the response is not a JSON object; the catch then
                // logs the exception text and returns false.
                JObject resultData = (JObject)JsonConvert.DeserializeObject(result);
                // Only an explicit true counts as success. The response's description is stored in
                // the log.
                if (!ConvertService.ConvertToBool(resultData["isSuccessful"]))
                {
                    // If description is missing, this line throws, and the catch's exception text
                    // becomes the failure message.
                    string description = resultData["description"].ToString().Trim();
                    ks2_StockLog.IsSuccess = false;
                    ks2_StockLog.FailMessage = "失败，原因：" + description;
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
                // Saves exactly one log entry per attempt, after the success flag and message are
                // final.
                _dalKS2_StockLog.SaveStockLogAsync(ks2_StockLog);
            }
        }
    }
}
