/*
 * Uploads local stock to Dangdang one SKU at a time and writes the new quantities back only for
 * SKUs the platform accepted. Upload refreshes the access token and hands the work to the private
 * UploadStock overloads. The first overload downloads related orders, computes stock, and filters
 * out unchanged SKUs. It then calls the second overload for each remaining SKU, collecting the
 * successes in a table shared with Upload. Upload then saves those quantities and the last-upload
 * time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Kingshop.Entity;
using Kingshop.IApi;
using Kingshop.Api.Dangdang;
using CommonExtend;
using System.Xml;

namespace Kingshop.Api
{
    public class StockDangdang : Stock, IStock
    {
        private readonly Dangdang.ApiClient _apiClient;

        public StockDangdang(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new Dangdang.ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// Returns Code 1 on success or -1 with the message. A failed order download also surfaces
        /// as -1, because UploadStock throws it as an exception.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult apiResult = new ApiResult();
            // The result table is created before the try block, so it exists for UploadStock to
            // fill and for the write-back after it.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]当当平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                // The token refresh comes before any platform call. An exception here skips the
                // whole upload.
                _apiClient.RefreshToken(_ksCustomerEx.KSCustomer_ID);

                UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);

                // Only accepted SKUs are written back. A rejected SKU keeps its old comparison
                // value and is tried again on the next run.
                if (dtUploadSucceed.Rows.Count > 0)
                {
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
        /// Fills dtUploadSucceed with one row per SKU that Dangdang accepted and appends counts to
        /// sb. It throws if the related order download fails.
        /// </summary>
        private void UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            Tool orderTool = new Tool();
            var apiResult = orderTool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (apiResult.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + apiResult.Msg);
            }
            DataTable dtStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine($"[{Utils.DateTimeNowString()}]计算出{dtStock.Rows.Count}个SKU的库存");

            var skuQuantityMode = ConvertService.ConvertToInt(new Kingshop.Dal.KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine($"{_ksCustomerEx.KSCustomer_ID}:同步库存比较方式-{skuQuantityMode}");

            List<DataRow> rows = new List<DataRow>();
            //只上次已修改库存的商品
            foreach (DataRow dr in dtStock.Rows)
            {
                // Same rule as the Amazon upload: with mode 1 the comparison uses WebQuantity,
                // otherwise LastSyncQuantity, and negative stock counts as 0. For example,
                // Quantity 7 against 7 is skipped.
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
                if (quantity == webQuantity)
                {
                    continue;
                }
                // Matching rows are collected into a list rather than removed, so dtStock itself
                // is left unchanged.
                rows.Add(dr);
            }
            sb.AppendLine($"[{Utils.DateTimeNowString()}]计算出{rows.Count}个需要同步库存的SKU");

            int recordCount = 0;
            foreach (DataRow dr in rows)
            {
                var barcode = ConvertService.ConvertToString(dr["Barcode"]);
                var webGoods_Name = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                var webGoods_No = ConvertService.ConvertToString(dr["WebGoods_No"]);
                var webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                var webBarCodeNum = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                var webQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                var quantity = ConvertService.ConvertToInt(dr["Quantity"]);

                // Each SKU is a separate request, so one rejection does not stop the others.
                bool result = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarCodeNum, webQuantity, quantity);
                if (result)
                {
                    DataRow drUploadSucceed = dtUploadSucceed.NewRow();
                    drUploadSucceed["WebBarcodeNum"] = webBarCodeNum;
                    // Records the quantity as sent, so a negative computed value is stored as
                    // zero.
                    drUploadSucceed["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    drUploadSucceed["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    drUploadSucceed["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(drUploadSucceed);
                    recordCount++;
                }
            }
            // The failure count is the difference between candidates and successes. For example,
            // 10 candidates with 8 accepted gives 8 successes and 2 failures.
            sb.AppendLine($"[{Utils.DateTimeNowString()}]成功{recordCount}个，失败{rows.Count - recordCount}个");
        }

        /// <summary>
        /// Sends one SKU's quantity and returns true only when Dangdang reports success. The stock
        /// log is saved in the finally block on every path, so each attempt leaves one entry marked
        /// success or failure with the reason.
        /// </summary>
        private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No,
            string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity)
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

            string requestString = string.Empty;
            try
            {
                // The log keeps the unclamped quantity that was set earlier, while the request
                // sends the clamped value.
                if (quantity < 0)
                {
                    quantity = 0;
                }
                requestString = _apiClient.UpdateSkuStock(barcode, quantity);
                // A response that is not XML is treated as a failure, and its text is recorded as
                // the reason.
                if (!requestString.StartsWith("<?xml"))
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "失败，原因：" + requestString;
                    return false;
                }

                XmlDocument xmlDoc = new XmlDocument();
                // A null resolver stops LoadXml from fetching external DTDs or entities named in
                // the response.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(requestString);
                // Success requires an operCode element somewhere in the response whose text is
                // exactly "0". A missing element or any other code counts as a failure.
                if (xmlDoc.SelectSingleNode("//operCode") == null || xmlDoc.SelectSingleNode("//operCode").InnerText != "0")
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = "失败，原因：" + requestString;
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
                // The log entry's fields are set before this line on every path, including the
                // exception path.
                _dalKS2_StockLog.SaveStockLogAsync(stockLog);
            }
        }
    }
}
