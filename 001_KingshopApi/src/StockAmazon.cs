/*
 * Uploads local stock to Amazon only for SKUs whose quantity differs from the figure used for
 * comparison. First it downloads related orders, so that stock calculated afterwards accounts for
 * them; a failed download ends the run. The remaining rows are sent in one batch. Each row is then
 * logged, and its new quantity is written back as both the web quantity and the last-synced
 * quantity, so an unchanged SKU is skipped on the next run.
 */
using System;
using System.Data;
using System.Text;
using Kingshop.Entity;
using Kingshop.IApi;
using Kingshop.Api.Amazon;
using CommonExtend;

namespace Kingshop.Api
{
    public class StockAmazon : Stock, IStock
    {
        private readonly Amazon.ApiClient _apiClient;

        public StockAmazon(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new Amazon.ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// Returns Code 1 on success, -1 with the exception message, or the order download's own
        /// negative result. In every case the finally block still saves the progress log.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult apiResult = new ApiResult();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]亚马逊平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                // 下载订单
                Tool orderTool = new Tool();
                // A negative code returns the download result unchanged. The last-upload time is
                // then left as it was.
                apiResult = orderTool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
                if (apiResult.Code < 0)
                {
                    return apiResult;
                }
                DataTable dtStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
                sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtStock.Rows.Count.ToString()));

                // The option selects the comparison base. A value of 1 compares against
                // WebQuantity, the figure last recorded for the web side; any other value,
                // including a missing option converted to 0, compares against LastSyncQuantity.
                var skuQuantityMode = ConvertService.ConvertToInt(new Kingshop.Dal.KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
                sb.AppendLine($"{_ksCustomerEx.KSCustomer_ID}:同步库存比较方式-{skuQuantityMode}");

                //只上次已修改库存的商品
                for (int i = dtStock.Rows.Count - 1; i >= 0; i--)
                {
                    // The loop walks backwards because RemoveAt shifts later rows down; a forward
                    // index would skip the row after each removal.
                    DataRow dr = dtStock.Rows[i];
                    var quantity = ConvertService.ConvertToInt(dr["Quantity"]);
                    var webQuantity = ConvertService.ConvertToInt(dr["LastSyncQuantity"]);

                    if (skuQuantityMode == 1)
                    {
                        webQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                    }

                    if (quantity < 0)
                    {
                        quantity = 0;
                    }
                    // Negative stock is compared as 0. For example, Quantity -3 against a
                    // comparison value of 0 is dropped, while Quantity 5 against 4 is kept for
                    // upload.
                    if (quantity == webQuantity)
                    {
                        dtStock.Rows.RemoveAt(i);
                    }
                }
                sb.AppendLine($"[{Utils.DateTimeNowString()}]计算出{dtStock.Rows.Count}个需要同步库存的SKU");

                //上传sku
                if (dtStock.Rows.Count > 0)
                {
                    // All remaining rows go in one call, and every row is then treated as
                    // uploaded. An exception here skips the logging and write-back below.
                    _apiClient.UploadSku(dtStock);

                    // The column names match what UpdateWebQuantity expects, and the Dangdang
                    // upload builds the same shape.
                    DataTable dtUploadSucceed = new DataTable();
                    dtUploadSucceed.Columns.Add("WebBarcodeNum");
                    dtUploadSucceed.Columns.Add("WebQuantity");
                    dtUploadSucceed.Columns.Add("LastSyncQuantity");
                    dtUploadSucceed.Columns.Add("Barcode");
                    bool isFenxiao = false;

                    foreach (DataRow dr in dtStock.Rows)
                    {

                        var barcode = ConvertService.ConvertToString(dr["Barcode"]);
                        var webGoods_Name = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                        var webGoods_No = ConvertService.ConvertToString(dr["WebGoods_No"]);
                        var webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                        var webBarCodeNum = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                        var webQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                        var quantity = ConvertService.ConvertToInt(dr["Quantity"]);

                        //记录库存日志
                        UploadStockLog(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarCodeNum, webQuantity, quantity, isFenxiao);

                        DataRow drUploadSucceed = dtUploadSucceed.NewRow();
                        drUploadSucceed["WebBarcodeNum"] = dr["WebBarcodeNum"];
                        // Both columns take the row's Quantity as it stands, so the next
                        // comparison in either mode sees this run's value.
                        drUploadSucceed["WebQuantity"] = dr["Quantity"];
                        drUploadSucceed["LastSyncQuantity"] = dr["Quantity"];
                        drUploadSucceed["Barcode"] = dr["Barcode"];
                        dtUploadSucceed.Rows.Add(drUploadSucceed);
                    }
                    //更新WebQuantity
                    int recordCount = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }
                new Kingshop.Dal.KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.UploadStockTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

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
                Log.SaveLog("线上库存同步", sb.ToString());
            }

            return apiResult;
        }

        /// <summary>
        /// Records one stock-log entry with the previous web quantity as OnlineQuantity and the new
        /// local quantity as UpdateQuantity. isFenxiao only changes the success text, and the save
        /// goes through the asynchronous log method.
        /// </summary>
        private void UploadStockLog(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No,
            string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity, bool isFenxiao)
        {
            KS2_StockLog stockLog = new KS2_StockLog();
            stockLog.Barcode = barcode;
            stockLog.FailMessage = isFenxiao ? "同步分销库存成功!" : "成功";
            stockLog.IsSuccess = true;
            stockLog.KSCustomer_ID = ksCustomer_ID;
            stockLog.LastUpdateTime = DateTime.Now;
            stockLog.OnlineQuantity = webQuantity;
            stockLog.SyncType = IsAutoUpdate ? "自动" : "手工";
            stockLog.UpdateQuantity = quantity;
            stockLog.WebGoods_Name = webGoods_Name;
            stockLog.WebGoods_No = webGoods_No;
            _dalKS2_StockLog.SaveStockLogAsync(stockLog);
        }
    }
}
