/*
 * Pushes locally computed stock for one shop's barcodes to an online platform through ApiClient.
 * Upload drives the run: it calls the batch UploadStock, repeats it up to three times for rows
 * returned as unprocessed, writes successful quantities back with UpdateWebQuantity, saves the
 * sync end time, and stores one accumulated log. The batch method downloads related orders first,
 * gets computed stock from the data layer, keeps rows whose stock differs from the last known
 * value, and sends each through the per-SKU overload. That overload writes a stock log entry for
 * every attempt and uses GetErrorMsg to read the reply, where an empty result means success.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using Kingshop.IApi;
using Kingshop.Safe.Controller;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Kingshop.Api.BeiDian
{
    /// <summary>
    /// Shop context and data-access members such as _dalKS2_OnlineGoods and IsAutoUpdate come from
    /// the Stock base class.
    /// </summary>
    public class StockBeiDian : Kingshop.Api.Stock, IStock
    {
        private readonly ApiClient _apiClient;

        public StockBeiDian(KSCustomerEx ksCustomerEx) : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// Returns Code 1 when the run completes, or -1 with the exception message. The log is
        /// saved in finally either way.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            // Shared by reference across every batch pass, so successes from all passes collect in
            // one table.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");

            StringBuilder sbLog = new StringBuilder();
            sbLog.AppendLine(string.Format("[{0}]开始同步店铺[{1}]贝店平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                DataTable dtUploadStock = UploadStock(ref dtUploadSucceed, ref sbLog, dtBarcode);

                // At most three extra passes, so the batch method runs up to four times. Before
                // each extra pass, UpdateWebQuantity is applied to the leftover rows.
                int num = 3;
                //如果仍然有未处理的条形码，则再次处理，最多3次
                while (dtUploadStock.Rows.Count > 0 && num > 0)
                {
                    sbLog.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtUploadStock.Rows.Count.ToString()));
                    int emptyCount = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadStock);
                    dtUploadStock = UploadStock(ref dtUploadSucceed, ref sbLog, dtUploadStock);
                    sbLog.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtUploadStock.Rows.Count.ToString()));
                    num--;
                }
                #region 输出日志
                //记录线上平台上架失败的条形码
                if (dtUploadStock.Rows.Count > 0)
                {
                    sbLog.Append("未处理条形码：");
                    foreach (DataRow drTemp in dtUploadStock.Rows)
                    {
                        sbLog.Append(drTemp["Barcode"]);
                        sbLog.Append(",");
                    }
                    sbLog.AppendLine();
                }
                #endregion
                //将成功的数据保存到数据库
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    // Written only after all passes. If an exception escapes earlier, none of this
                    // run's successes reach the database.
                    int emptyCount = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }
                // The end time is stored only on the success path, never after an exception.
                new KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.StockSyncEndTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                sbLog.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sbLog.AppendLine(ex.Message);
                sbLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                sbLog.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                Log.SaveLog("线上库存同步",sbLog.ToString());
            }

            return result; //判断result就知道了有没有异常出现
        }

        /// <summary>
        /// 上传库存到贝店
        /// </summary>
        /// <param name="dtUploadSucceed"></param>
        /// <param name="sb"></param>
        /// <returns>返回未处理的条形码</returns>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            // Rows returned here drive the retry loop in Upload.
            DataTable dtFailBarcode = new DataTable();
            dtFailBarcode.Columns.Add("WebBarcodeNum");
            dtFailBarcode.Columns.Add("WebQuantity");
            dtFailBarcode.Columns.Add("Barcode");
            Tool tool = new Tool();
            // A negative Code aborts the whole run through the exception, which Upload turns into
            // Code -1.
            var resultDownload = tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (resultDownload.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + resultDownload.Msg);
            }
            #region 计算出库存
            DataTable dt = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dt.Rows.Count.ToString()));
            #endregion

            // Mode 1 compares against WebQuantity. Any other value compares against
            // LastSyncQuantity.
            int syncMode = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, syncMode));

            #region 过滤出需要同步的库存
            List<DataRow> dtSync = new List<DataRow>();
            foreach (DataRow drTemp in dt.Rows)
            {
                int stock = ConvertService.ConvertToInt(drTemp["Quantity"]);
                int lastStock = ConvertService.ConvertToInt(drTemp["LastSyncQuantity"]);
                if (syncMode == 1)
                {
                    lastStock = ConvertService.ConvertToInt(drTemp["WebQuantity"]);
                    //当前页面运行时库存数
                }

                // Negative stock is compared as zero. With Quantity -3 and a last value of 0, the
                // row is skipped.
                if (stock < 0)
                {
                    stock = 0;
                }
                if (stock == lastStock) { continue; }
                dtSync.Add(drTemp);
            }
            #endregion

            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), dtSync.Count.ToString()));
           
            //成功上架数量统计
            int successCount = 0;
            // Each SKU is sent separately. Failed rows are logged by the overload but not added to
            // either table.
            foreach (DataRow drRow in dtSync)
            {
                var Barcode = ConvertService.ConvertToString(drRow["Barcode"]);
                var WebGoods_Name = ConvertService.ConvertToString(drRow["WebGoods_Name"]);
                var WebGoods_No = ConvertService.ConvertToString(drRow["WebGoods_No"]);
                var WebGoodsNum = ConvertService.ConvertToString(drRow["WebGoodsNum"]);
                var WebBarcodeNum = ConvertService.ConvertToString(drRow["WebBarcodeNum"]);
                int WebQuantity = ConvertService.ConvertToInt(drRow["WebQuantity"]);
                var Quantity = ConvertService.ConvertToInt(drRow["Quantity"]);
                // The raw Quantity is passed here. The overload clamps a negative value to zero
                // before sending, and the success row below records it as zero too.
                bool blean = UploadStock(_ksCustomerEx.KSCustomer_ID, Barcode, WebGoods_Name, WebGoods_No, WebGoodsNum, WebBarcodeNum, WebQuantity, Quantity);
                if (blean)
                {
                    DataRow newDr = dtUploadSucceed.NewRow();
                    newDr["WebBarcodeNum"] = WebBarcodeNum;
                    newDr["WebQuantity"] = Quantity < 0 ? 0 : Quantity;
                    newDr["LastSyncQuantity"] = Quantity < 0 ? 0 : Quantity;
                    newDr["Barcode"] = Barcode;
                    dtUploadSucceed.Rows.Add(newDr);
                    successCount++;
                }
            }
           

            // The failed count is the selected rows minus successes minus rows queued for retry.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(), successCount.ToString(), (dtSync.Count - successCount - dtFailBarcode.Rows.Count).ToString(), dtFailBarcode.Rows.Count.ToString()));
            return dtFailBarcode;
        }

        /// <summary>
        /// Reads data.qty from the platform's stock query. It throws with a specific message when
        /// success is false or when success, data or data.qty is missing.
        /// </summary>
        private int GetOnlineQuantity(string webGoodsNum, string barcode)
        {
            var json = _apiClient.GetSkuStock(webGoodsNum,barcode);
            var jo = JsonConvert.DeserializeObject(json) as JObject;
            if (jo["success"] == null) { throw new Exception("不包含结点“success”"); }
            if (!ConvertService.ConvertToBool(jo["success"]))
            {
                if (jo["message"] == null) { throw new Exception("success返回失败，但没有返回失败信息"); }
                throw new Exception(ConvertService.ConvertToString(jo["message"]));
            }
            if (jo["data"] == null) { throw new Exception("不包含结点“data”"); }
            if (jo["data"]["qty"] == null) { throw new Exception("不包含结点“data.qty”"); }
            var qty = ConvertService.ConvertToInt(jo["data"]["qty"]);
            return qty;
        }

        /// <summary>
        /// The log starts as a success and is overwritten on failure. It is saved in finally, so
        /// every attempt is logged. UpdateQuantity is recorded before clamping: quantity -2 logs -2
        /// while 0 is sent.
        /// </summary>
        private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity)
        {
            KS2_StockLog log = new KS2_StockLog();
            log.Barcode = barcode;
            log.FailMessage = "成功";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            log.OnlineQuantity = webQuantity;
            log.SyncType = (IsAutoUpdate ? "自动" : "手工");
            log.UpdateQuantity = quantity;
            log.WebGoods_Name = webGoods_Name;
            log.WebGoods_No = webGoods_No;
            string result = string.Empty;
            try
            {
                if (quantity < 0) { quantity = 0; }

                result = _apiClient.UpdateSkuStock(webGoodsNum, webBarCodeNum, barcode, quantity);
                // A non-empty error text means the platform refused the update. Exceptions from
                // the call or the parsing also return false, with the full exception text logged.
                var errorInfo = GetErrorMsg(result);
                if (!string.IsNullOrEmpty(errorInfo))
                {
                    log.IsSuccess = false;
                    log.FailMessage = "失败，原因：" + errorInfo;
                    return false;
                }
                else
                {
                    return true;
                }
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
        /// When success converts to false, a non-blank message wins. Otherwise err_code and err_msg
        /// are joined, so E1 and "bad" give "E1bad". If neither is present, a generic text is
        /// returned. When success is true, the result is empty.
        /// </summary>
        private string GetErrorMsg(string Json)
        {
            string msg = "";
            var jo = JsonConvert.DeserializeObject(Json) as JObject;
            if (jo["success"] == null) { msg = "不包含结点“success”"; }
            if (!ConvertService.ConvertToBool(jo["success"]))
            {
                if (jo["message"] == null || string.IsNullOrWhiteSpace(ConvertService.ConvertToString(jo["message"])))
                {
                    if (jo["err_code"] != null && jo["err_msg"] != null)
                    {
                        msg = ConvertService.ConvertToString(jo["err_code"]) + ConvertService.ConvertToString(jo["err_msg"]);
                        return msg;
                    }
                    else
                    {
                        msg = "success返回失败，但没有返回失败信息";
                        return msg;
                    }
                }
                msg = ConvertService.ConvertToString(jo["message"]);
            }
            return msg;
        }
    }

}
