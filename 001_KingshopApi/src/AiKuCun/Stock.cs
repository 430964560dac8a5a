/*
 * Pushes computed local stock quantities for one shop to an online platform through ApiClient2,
 * then records what happened. Upload drives the run: the list-based UploadStock downloads related
 * orders, reads computed stock, keeps only SKUs whose quantity differs from a baseline, and sends
 * them in pages of 30 to the batch UploadStock. The batch method calls UpdateSkuStock, appends
 * each accepted SKU to the shared dtUploadSucceed table, and saves one log row per SKU. Upload
 * then writes the accepted quantities back through UpdateWebQuantity, stores the sync time, and
 * saves a text log of the whole run.
 */
using CommonExtend;
using Kingshop.Entity;
using Newtonsoft.Json;
using Torvoza.Kingshop.Api.AiKuCun;
using Torvoza.Kingshop.Commons;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingshop.Api.AiKuCun
{
    public class Stock : Kingshop.Api.Stock, IApi.IStock
    {
        /// <summary>
        /// Holds only the log table's schema. It is fetched once from GetTempTable and cloned empty
        /// for each batch.
        /// </summary>
        private DataTable DtStockLog;
        private readonly ApiClient2 _apiClient;

        public Stock(KSCustomerEx ksCustomerEx) : base(ksCustomerEx)
        {
            // One client per shop ID, shared by the online-stock query and every batch upload.
            this._apiClient = new ApiClient2(ksCustomerEx.KSCustomer_ID);
        }

        /// <summary>
        /// Returns Code 1 when the run ends without an exception, even if some SKUs were rejected,
        /// since those rejections are only logged. Returns -1 with the message when an order
        /// download or stock query fails, or when anything else throws.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            // Collects every accepted SKU across all passes. Its columns match what the batch
            // UploadStock writes and what UpdateWebQuantity receives below.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"[{Utils.DateTimeNowString()}]开始同步店铺[{this._ksCustomerEx.KSCustomer_ID}]爱库存平台线上库存，参数：无");
            try
            {
                DataTable dtUpload = this.UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                // Allows at most three extra passes. Each pass first writes the remaining rows'
                // WebQuantity, then reruns the upload using only those rows as the barcode set.
                int flag = 3;
                while (dtUpload.Rows.Count > 0 && flag > 0)
                {
                    sb.AppendLine($"[{Utils.DateTimeNowString()}]再次执行{dtUpload.Rows.Count.ToString()}个SKU的同步");
                    int c = this._dalKS2_OnlineGoods.UpdateWebQuantity(this._ksCustomerEx.KSCustomer_ID, dtUpload);
                    dtUpload = this.UploadStock(ref dtUploadSucceed, ref sb, dtUpload);
                    sb.AppendLine($"[{Utils.DateTimeNowString()}]再次执行同步后还剩余{dtUpload.Rows.Count.ToString()}个SKU未处理");
                    flag--;
                }
                // Rows still left after the retries are listed by Barcode in the text log.
                if (dtUpload.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow row in dtUpload.Rows)
                    {
                        sb.Append(row["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }
                //开始更新同步成功的条码
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    // Each accepted row carries WebQuantity and LastSyncQuantity equal to the
                    // uploaded quantity. The next run's comparison therefore skips that SKU until
                    // its local stock changes.
                    int c = this._dalKS2_OnlineGoods.UpdateWebQuantity(this._ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }
                //保存库存同步时间
                Kingshop.Dal.KS2_Options dalKSOptions = new Kingshop.Dal.KS2_Options();
                // Reached only on the success path, so an exception leaves the previous sync time
                // in place.
                dalKSOptions.SaveOptions(this._ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_AutomaticSyncStockTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                sb.AppendLine($"[{Utils.DateTimeNowString()}]同步异常");
                sb.AppendLine(ex.Message);
            }
            finally
            {
                // Runs on success and on failure, so the text log is always saved, including the
                // exception message.
                sb.AppendLine($"[{Utils.DateTimeNowString()}]结束同步");
                Log.SaveLog("线上库存同步", sb.ToString());
            }
            return result;
        }

        /// <summary>
        /// 上传库存
        /// </summary>
        /// <param name="dtUploadSucceed"></param>
        /// <param name="sb"></param>
        /// <param name="dtBarcode"></param>
        /// <returns></returns>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            // Upload retries the rows returned in this table, and the summary line reports its
            // count as pending.
            DataTable dtUpload = new DataTable();
            dtUpload.Columns.Add("WebBarcodeNum");
            dtUpload.Columns.Add("WebQuantity");
            dtUpload.Columns.Add("Barcode");
            //下载关联订单
            Tool syncTool = new Tool();
            // Runs before GetKSStock. A negative Code throws here, which Upload reports as -1 with
            // nothing uploaded.
            ApiResult downloadRelatedOrderResult = syncTool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (downloadRelatedOrderResult.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + downloadRelatedOrderResult.Msg);
            }
            DataTable dtStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine($"[{Utils.DateTimeNowString()}]计算出{dtStock.Rows.Count.ToString()}个SKU的库存");
            // Mode 1 compares against the row's WebQuantity. Any other value compares against
            // LastSyncQuantity.
            int comparisonMode = CommonExtend.ConvertService.ConvertToInt(new Kingshop.Dal.KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine($"{_ksCustomerEx.KSCustomer_ID}:同步库存比较方式-{comparisonMode}");
            List<DataRow> listUpload = new List<DataRow>();
            foreach (DataRow row in dtStock.Rows)
            {
                int quantity = CommonExtend.ConvertService.ConvertToInt(row["Quantity"]);
                int LastSyncQuantity = CommonExtend.ConvertService.ConvertToInt(row["LastSyncQuantity"]);
                if (comparisonMode == 1)
                {
                    LastSyncQuantity = CommonExtend.ConvertService.ConvertToInt(row["WebQuantity"]);
                }
                // Negative stock is treated as 0 for the comparison. For example, Quantity -3 with
                // a baseline of 0 is skipped, while with a baseline of 5 it is uploaded as 0.
                if (quantity < 0)
                {
                    quantity = 0;
                }
                if (quantity == LastSyncQuantity)
                {
                    continue;
                }
                listUpload.Add(row);
            }
            sb.AppendLine($"[{Utils.DateTimeNowString()}]计算出{listUpload.Count.ToString()}个需要同步库存的SKU");
            //获取sku在线库存
            Dictionary<string, int> dicOnlineQuantity = GetOnlineQuantity(listUpload);
            //开始拆分集合并上传库存
            int succeedQuantity = 0;
            // dtUploadSucceed keeps growing across retry passes, so this snapshot lets the count
            // below include only this pass's additions.
            int firstCount = dtUploadSucceed.Rows.Count;
            int i = 0, pageSize = 30;
            // Pages of 30 rows each. For example, 65 rows give i = 0, 1, 2 with pages of 30, 30
            // and 5.
            while (i * pageSize < listUpload.Count)
            {
                List<DataRow> uploadRowsTemp = listUpload.Skip(i * pageSize).Take(pageSize).ToList();
                if (uploadRowsTemp.Count > 0)
                {
                    this.UploadStock(ref dtUploadSucceed, uploadRowsTemp);
                }
                i++;
            }
            succeedQuantity += (dtUploadSucceed.Rows.Count - firstCount);
            // Failed is candidates minus successes minus pending. For example, 65 candidates with
            // 60 accepted and 0 pending report 5 failed.
            sb.AppendLine($"[{Utils.DateTimeNowString()}]成功{succeedQuantity.ToString()}个，失败{(listUpload.Count - succeedQuantity - dtUpload.Rows.Count).ToString()}个，待重新更新{dtUpload.Rows.Count.ToString()}个");
            return dtUpload;
        }

        /// <summary>
        /// 获取在线库存
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, int> GetOnlineQuantity(List<DataRow> listUpload)
        {
            Dictionary<string, int> dicOnlineQuantity = new Dictionary<string, int>();
            // Duplicate WebBarcodeNum values are queried once. Queries are sent in pages of 30 per
            // GetGoodsStock call.
            List<string> listWebBarctodeNum = listUpload.Select(m => ConvertService.ConvertToString(m["WebBarcodeNum"])).Distinct().ToList();
            if (listWebBarctodeNum.Count > 0)
            {
                int i = 0, pageSize = 30;
                while (i * pageSize < listWebBarctodeNum.Count)
                {
                    List<string> listWebBarctodeNumTemp = listWebBarctodeNum.Skip(i * pageSize).Take(pageSize).ToList();
                    string result = this._apiClient.GetGoodsStock(listWebBarctodeNumTemp);
                    // The template object defines the expected response shape. Fields missing from
                    // the JSON keep the template's defaults.
                    var jsonResult = UstomConvert.JsonToAnonymousType(result, new
                    {
                        message = "",
                        success = false,
                        code = "",
                        data = new
                        {
                            skuInfos = new[] {
                                new { leftStoreNum=0, skuId="", errorMsg="", wmsCode="", preDeductStoreNum=0 }
                            }
                        }
                    });
                    // A page that does not parse is skipped without error. A parsed page with
                    // success false throws instead.
                    if (jsonResult != null)
                    {
                        if (jsonResult.success)
                        {
                            if (jsonResult.data != null)
                            {
                                if (jsonResult.data.skuInfos != null)
                                {
                                    foreach (var ai in jsonResult.data.skuInfos)
                                    {
                                        // Online stock is leftStoreNum plus preDeductStoreNum, for
                                        // example 8 + 2 = 10. A skuId seen again in a later page
                                        // overwrites the earlier value.
                                        dicOnlineQuantity[ai.skuId] = CommonExtend.ConvertService.ConvertToInt(ai.leftStoreNum) + CommonExtend.ConvertService.ConvertToInt(ai.preDeductStoreNum);
                                    }
                                }
                            }
                        }
                        else
                        {
                            throw new Exception("同步库存前获取SKU库存出错，原因：" + jsonResult.message);
                        }
                    }
                    i++;
                }
            }
            return dicOnlineQuantity;
        }

        /// <summary>
        /// 上传库存
        /// </summary>
        /// <param name="uploadRowsTemp"></param>
        private void UploadStock(ref DataTable dtUploadSucceed, List<DataRow> uploadRowsTemp)
        {
            if (this.DtStockLog == null)
            {
                this.DtStockLog = this._dalKS2_StockLog.GetTempTable();
            }
            // Stays true until a successful response carries skuInfos. While true, a failure makes
            // the finally block log every row of the batch with one shared message.
            bool isApiError = true;
            // Clone copies columns only, so each batch saves just its own log rows.
            DataTable dtStockLog = this.DtStockLog.Clone();
            KS2_StockLog stockLog = new KS2_StockLog
            {
                FailMessage = "成功",
                IsSuccess = true,
                KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID,
                LastUpdateTime = DateTime.Now,
                SyncType = this.IsAutoUpdate ? "自动" : "手工"
            };
            try
            {
                //如果库存小于0则更新成0
                uploadRowsTemp.ForEach(t =>
                {
                    // Changes the DataRow itself, so the clamped 0 is also what gets written to
                    // dtUploadSucceed and to the log.
                    if (CommonExtend.ConvertService.ConvertToInt(t["Quantity"]) < 0)
                    {
                        t["Quantity"] = 0;
                    }
                });
                //更新SKU库存
                var updateReturn = this._apiClient.UpdateSkuStock(0, uploadRowsTemp.Select(t=>new Tuple<string, int>(CommonExtend.ConvertService.ConvertToString(t["webBarcodeNum"]), CommonExtend.ConvertService.ConvertToInt(t["Quantity"]))).ToList());
                var jsonResult = UstomConvert.JsonToAnonymousType(updateReturn, new
                {
                    message = "",
                    success = false,
                    code = "",
                    data = new
                    {
                        skuInfos = new[] {
                            new { lastStoreNum=0, physicalStoreNum=0, preDeductStoreNum=0, skuId="", resultDesc="", wmsCode="", resultType=0, reservedStoreNum="" }
                        }
                    }
                });
                // A rejected call marks the whole batch failed and returns. The finally block
                // still runs and logs every row with the returned code and message.
                if (!jsonResult.success)
                {
                    stockLog.IsSuccess = false;
                    stockLog.FailMessage = $"失败，原因：{jsonResult.code}:{jsonResult.message}";
                    return;
                }
                if (jsonResult.data != null && jsonResult.data.skuInfos != null)
                {
                    isApiError = false;
                    foreach (var row in jsonResult.data.skuInfos)
                    {
                        // Links each result back to the request row whose webBarcodeNum equals the
                        // returned skuId.
                        var webBarcodeNume = uploadRowsTemp.Where(t => CommonExtend.ConvertService.ConvertToString(t["webBarcodeNum"]) == row.skuId).FirstOrDefault();
                        // resultType 0 means the SKU was accepted. Any other value is logged as a
                        // failure with resultDesc.
                        if (row.resultType == 0)
                        {
                            DataRow rowSucceed = dtUploadSucceed.NewRow();
                            rowSucceed["WebBarcodeNum"] = CommonExtend.ConvertService.ConvertToString(webBarcodeNume["webBarcodeNum"]);
                            rowSucceed["WebQuantity"] = CommonExtend.ConvertService.ConvertToInt(webBarcodeNume["Quantity"]);
                            rowSucceed["LastSyncQuantity"] = CommonExtend.ConvertService.ConvertToInt(webBarcodeNume["Quantity"]);
                            rowSucceed["Barcode"] = CommonExtend.ConvertService.ConvertToString(webBarcodeNume["Barcode"]);
                            dtUploadSucceed.Rows.Add(rowSucceed);
                            // stockLog is reused for each SKU, so these flags only feed the
                            // current log row. isApiError is already false here, so the per-batch
                            // fallback log is skipped.
                            stockLog.IsSuccess = true;
                            stockLog.FailMessage = "成功";
                        }
                        else
                        {
                            stockLog.IsSuccess = false;
                            stockLog.FailMessage = $"失败，原因：{row.resultDesc}";
                        }
                        //新增日志
                        DataRow rowLog = dtStockLog.NewRow();
                        dtStockLog.Rows.Add(rowLog);
                        rowLog["KSCustomer_ID"] = this._ksCustomerEx.KSCustomer_ID;
                        rowLog["SyncType"] = stockLog.SyncType;
                        rowLog["LastUpdateTime"] = DateTime.Now;
                        rowLog["Barcode"] = CommonExtend.ConvertService.ConvertToString(webBarcodeNume["Barcode"]);
                        rowLog["OnlineQuantity"] = CommonExtend.ConvertService.ConvertToInt(webBarcodeNume["WebQuantity"]);
                        rowLog["UpdateQuantity"] = CommonExtend.ConvertService.ConvertToInt(webBarcodeNume["Quantity"]);
                        rowLog["WebGoods_Name"] = CommonExtend.ConvertService.ConvertToString(webBarcodeNume["WebGoods_Name"]);
                        rowLog["WebGoods_No"] = CommonExtend.ConvertService.ConvertToString(webBarcodeNume["WebGoods_No"]);
                        rowLog["FailMessage"] = stockLog.FailMessage;
                        rowLog["IsSuccess"] = stockLog.IsSuccess;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception text becomes the failure message. The per-row fallback log applies
                // only if no skuInfos had been processed yet.
                stockLog.IsSuccess = false;
                stockLog.FailMessage = "失败，原因：" + ex.ToString();
            }
            finally
            {
                // Writes one log row per request row, all with the same failure message, when the
                // batch failed as a whole.
                if (!stockLog.IsSuccess && isApiError)
                {
                    //入日志
                    uploadRowsTemp.ForEach(t =>
                    {
                        //新增日志
                        DataRow rowLog = dtStockLog.NewRow();
                        dtStockLog.Rows.Add(rowLog);
                        rowLog["KSCustomer_ID"] = this._ksCustomerEx.KSCustomer_ID;
                        rowLog["FailMessage"] = stockLog.FailMessage;
                        rowLog["IsSuccess"] = stockLog.IsSuccess;
                        rowLog["SyncType"] = stockLog.SyncType;
                        rowLog["LastUpdateTime"] = DateTime.Now;
                        rowLog["Barcode"] = CommonExtend.ConvertService.ConvertToString(t["Barcode"]);
                        rowLog["OnlineQuantity"] = CommonExtend.ConvertService.ConvertToInt(t["WebQuantity"]);
                        rowLog["UpdateQuantity"] = CommonExtend.ConvertService.ConvertToInt(t["Quantity"]);
                        rowLog["WebGoods_Name"] = CommonExtend.ConvertService.ConvertToString(t["WebGoods_Name"]);
                        rowLog["WebGoods_No"] = CommonExtend.ConvertService.ConvertToString(t["WebGoods_No"]);
                    });
                }
                // Runs on every exit, including the early return, so each batch's log rows are
                // always handed to SaveStockLogAsync.
                this._dalKS2_StockLog.SaveStockLogAsync(dtStockLog);
            }
        }
    }
}
