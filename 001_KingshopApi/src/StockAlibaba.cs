/*
 * Pushes local stock quantities to the platform for the given barcodes and records what was
 * uploaded. Upload drives the run, and the private UploadStock first downloads the orders related
 * to those barcodes and reads local stock. It keeps only SKUs whose quantity differs from the last
 * synced or online value and sends each through the per-SKU UploadStock, which calls the client
 * and writes a stock log. Rows returned by a pass are fed back for up to three more passes, and
 * accepted uploads are written back to the online-goods table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api
{
    /// <summary>
    /// 同步阿里巴巴平台库存业务
    /// </summary>
    public class StockAlibaba : Stock,IStock
    {
        private readonly Alibaba.ApiClient _apiClient;
        private readonly GoodsAlibaba _goodsAlibaba;
        public StockAlibaba(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new Alibaba.ApiClient(ksCustomerEx);
            _goodsAlibaba = new GoodsAlibaba(ksCustomerEx);
        }

        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult apiResult = new ApiResult();
            // Collects one row per accepted SKU across all passes; its quantities become
            // WebQuantity and LastSyncQuantity in the final UpdateWebQuantity call.
            DataTable dtUploadSucceed = new DataTable(); //只有上传成功的才会放在此表
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]阿里巴巴平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                DataTable dataTable = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                // i caps the retries at three further passes; before each pass, the returned rows
                // are written with UpdateWebQuantity and then passed in as the barcode table.
                int i = 3;
                while (dataTable.Rows.Count > 0 && i > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dataTable.Rows.Count));
                    int r = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dataTable);
                    dataTable = UploadStock(ref dtUploadSucceed, ref sb, dataTable);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dataTable.Rows.Count));
                    i--;
                }
                // Barcodes still left after the retries are only listed in the log, separated by
                // commas.
                if (dataTable.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow dr in dataTable.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    int r = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }

                // The last-upload time is saved whenever the run finishes without an exception,
                // even if some barcodes were left over.
                new KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.KS_LastUploadStockTime,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed order download in UploadStock, ends the run
                // with Code -1; the finally block writes the log either way.
                apiResult.Code = -1; apiResult.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                Log.SaveLog("线上库存同步", sb.ToString());
            }
            return apiResult;
        }
        /*************上传库存模块******************/
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            DataTable dt = new DataTable(); //线上、AgoForm库存数据
            dt.Columns.Add("WebBarcodeNum");
            dt.Columns.Add("WebQuantity");
            dt.Columns.Add("Barcode");

            Tool tool = new Tool();
            // Orders touching these barcodes are downloaded first so that the stock computed next
            // reflects them; a negative Code aborts the whole sync by throwing.
            ApiResult retApiResult = tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (retApiResult.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + retApiResult.Msg);
            }


            // Returns local stock together with the online mapping columns (WebGoodsNum,
            // WebBarcodeNum, WebQuantity, LastSyncQuantity) that the loops below read.
            DataTable dtData = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);


            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtData.Rows.Count));
            // Mode 1 compares against the platform's own WebQuantity; any other value compares
            // against LastSyncQuantity.
            int UploadStockComparisonMode = CommonExtend.ConvertService.ConvertToInt(new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine(_ksCustomerEx.KSCustomer_ID + ":同步库存比较方式-" + UploadStockComparisonMode + "");

            List<DataRow> needUpload = new List<DataRow>();
            foreach (DataRow dr in dtData.Rows)
            {
                int jzKS_Quantity = CommonExtend.ConvertService.ConvertToInt(dr["Quantity"]);
                int LastSyncQuantity = CommonExtend.ConvertService.ConvertToInt(dr["LastSyncQuantity"]);
                if (UploadStockComparisonMode == 1)
                {
                    //根据线上自己的库存
                    LastSyncQuantity = CommonExtend.ConvertService.ConvertToInt(dr["WebQuantity"]);
                }

                // Negative local stock is treated as 0 before comparing; for example, -3 against a
                // last sync of 0 needs no upload, while 10 against 8 does.
                if (jzKS_Quantity < 0) { jzKS_Quantity = 0; }
                if (jzKS_Quantity == LastSyncQuantity)
                {
                    continue;
                }
                else
                {
                    needUpload.Add(dr);
                }
            }
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), needUpload.Count));
            //循环上传线上库存
            int rightCount = 0;

            foreach (DataRow dr in needUpload)
            {
                string barcode = ConvertService.ConvertToString(dr["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(dr["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                string webBarCodeNum = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                int webQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                int quantity = ConvertService.ConvertToInt(dr["Quantity"]);

                // One platform call per SKU; a failed SKU is only logged and is not added to
                // dtUploadSucceed.
                bool isSuccess = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarCodeNum, webQuantity, quantity);
                if (isSuccess)
                {
                    DataRow r = dtUploadSucceed.NewRow();
                    r["WebBarcodeNum"] = webBarCodeNum;
                    // A negative quantity is stored as 0, matching the value that was actually
                    // sent.
                    r["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    r["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    r["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(r);
                    rightCount++;
                }
            }
            // The failed count is the SKUs that were neither accepted nor returned for retry.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(), rightCount, needUpload.Count - rightCount - dt.Rows.Count, dt.Rows.Count));
            return dt;
        }
        #region 上传库存
        /// <summary>
        /// Sends one SKU's quantity and records a KS2_StockLog entry; it returns true only when the
        /// response JSON has a success value that converts to true.
        /// </summary>
        private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity)
        {
            Kingshop.Entity.KS2_StockLog log = new Kingshop.Entity.KS2_StockLog();
            log.Barcode = barcode;
            log.FailMessage = "成功";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            log.OnlineQuantity = webQuantity;
            log.SyncType = IsAutoUpdate ? "自动" : "手工";
            // UpdateQuantity keeps the quantity as it was passed in, before the clamp to zero
            // below.
            log.UpdateQuantity = quantity;
            log.WebGoods_Name = webGoods_Name;
            log.WebGoods_No = webGoods_No;
            string response = string.Empty;
            try
            {
                if (quantity < 0) { quantity = 0; }
                response = _apiClient.UpdateSkuStock(webGoodsNum, webBarCodeNum, quantity, webQuantity);
                // If the response is not a JSON object, the cast gives null and the index throws,
                // and the catch turns that into a failed upload.
                JObject jsonObject = JsonConvert.DeserializeObject(response) as JObject;
                if (!ConvertService.ConvertToBool(ConvertService.ConvertToString(jsonObject["success"])))
                {
                    log.IsSuccess = false;
                    log.FailMessage = "失败，原因：" + response;
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.IsSuccess = false;
                // The full exception text, including the stack trace, goes into the log message.
                log.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // Saves the log on every path, including the early returns from try and catch.
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
            return true;
        }
        #endregion
    }
}
