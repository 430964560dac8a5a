/*
 * Pushes computed stock quantities for one customer's shop to the JuMei platform and records the
 * outcome. Upload opens a run log and calls the private UploadStock. That method downloads related
 * orders first, reads the computed stock, keeps only SKUs whose quantity differs from a baseline,
 * and sends each one through the per-SKU overload. SKUs the platform accepts are gathered in
 * dtUploadSucceed and written back in one batch, then the last sync time is saved. Each SKU
 * attempt is written to the stock log, and the run log is saved whether the run succeeds or fails.
 */
using CommonExtend;
using Kingshop.Api.JuMei;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingshop.Api
{
    /// <summary>
    /// 聚美平台库存类
    /// </summary>
    public class StockJuMei : Stock, IStock
    {
        /// <summary>
        /// API
        /// </summary>
        private readonly ApiClient _apiClient;

        /// <summary>
        /// 商品API
        /// </summary>
        private readonly GoodsJuMei _goodsJuMei;
        
        public StockJuMei(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            // Both helpers are built from the same customer record that the base constructor
            // receives.
            _apiClient = new ApiClient(ksCustomerEx);
            _goodsJuMei = new GoodsJuMei(ksCustomerEx);
        }

        /// <summary>
        /// 上传店铺模式
        /// </summary>
        /// <param name="dtBarcode">条码表（如为NULL或行数为0则为全部）</param>
        /// <returns></returns>
        public ApiResult Upload(DataTable dtBarcode)
        {
            // Code is set to 1 only when the whole try block finishes and to -1 on any exception.
            ApiResult result = new ApiResult();
            // The private UploadStock fills this table with one row per SKU the platform accepted,
            // and it is written back in a single batch further down.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]聚美优品平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));

            try
            {
                //开始执行
                DataTable dtNochangeSKU = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);

                //将未同步的再执行
                int tryCount = 3;
                // Runs at most three more passes while rows remain, writing those rows' web
                // quantities before each new upload attempt.
                while (dtNochangeSKU.Rows.Count > 0 && tryCount > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtNochangeSKU.Rows.Count));
                    int i = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtNochangeSKU);
                    dtNochangeSKU = UploadStock(ref dtUploadSucceed, ref sb, dtNochangeSKU);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtNochangeSKU.Rows.Count));
                    tryCount--;
                }

                // Barcodes still pending after the retries are only listed in the run log; they
                // are not reported in the result.
                if (dtNochangeSKU.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow dr in dtNochangeSKU.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }

                // Each row's WebQuantity and LastSyncQuantity equal the uploaded quantity, so the
                // next run's comparison sees these SKUs as unchanged.
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    int i = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }

                //保存同步日期
                new KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_LastStockSynTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                result.Code = 1;
            }
            catch (Exception ex)
            {
                // Only the message reaches the caller; the stack trace goes to the run log alone.
                result.Code = -1;
                result.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                // The run log is saved on both paths, so a failed run still leaves its partial
                // trace.
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                Log.SaveLog("线上库存同步", sb.ToString());
            }

            return result;
        }

        //上传库存
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {

            // Upload treats the rows returned in this table as still pending and feeds them back
            // in for another pass.
            DataTable dtNochangeSKU = new DataTable();
            dtNochangeSKU.Columns.Add("WebBarcodeNum");
            dtNochangeSKU.Columns.Add("WebQuantity");
            dtNochangeSKU.Columns.Add("Barcode");

            //先下载对应的订单信息，有可能导致分配库存有变动
            Tool tool = new Tool();
            // Orders are downloaded first because they can change the allocated stock; a failure
            // throws, and Upload's catch aborts the whole run.
            ApiResult result = tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);

            if (result.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + result.Msg);
            }


            // Per the Upload documentation, a null or empty dtBarcode means every SKU of the
            // customer.
            DataTable dtStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtStock.Rows.Count));

            //获取比较方式
            int uploadStockComparisonMode = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, uploadStockComparisonMode));

            List<DataRow> ChangeDataRows = new List<DataRow>();
            foreach (DataRow dr in dtStock.Rows)
            {
                int quantity = ConvertService.ConvertToInt(dr["Quantity"]);
                int lastSyncQuantity = ConvertService.ConvertToInt(dr["LastSyncQuantity"]);

                if (uploadStockComparisonMode == 1)
                {
                    lastSyncQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                }

                // Negative stock is clamped before the comparison. For example, quantity -3 with a
                // baseline of 0 is skipped, while -3 with a baseline of 5 is uploaded as 0.
                if (quantity < 0)
                {
                    quantity = 0;
                }

                if (quantity == lastSyncQuantity)
                {
                    continue;
                }

                ChangeDataRows.Add(dr);

            }

            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), ChangeDataRows.Count));

            //循环更新库存
            int successCount = 0;
            foreach (var item in ChangeDataRows)
            {
                string barcode = ConvertService.ConvertToString(item["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(item["WebGoods_Name"]);
                string webGoods_No = ConvertService.ConvertToString(item["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(item["WebGoodsNum"]);
                string webBarCodeNum = ConvertService.ConvertToString(item["WebBarcodeNum"]);
                int webQuantity = ConvertService.ConvertToInt(item["WebQuantity"]);
                int quantity = ConvertService.ConvertToInt(item["Quantity"]);

                // A false result only keeps the SKU out of dtUploadSucceed; the failure detail is
                // written to the stock log by the overload.
                bool isUpdateSucceed = UploadStock(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, webGoods_No, webGoodsNum, webBarCodeNum, webQuantity, quantity);

                if (isUpdateSucceed)
                {
                    DataRow drSucceed = dtUploadSucceed.NewRow();
                    drSucceed["WebBarcodeNum"] = webBarCodeNum;
                    // These values are clamped the same way as the quantity sent, so the stored
                    // baseline matches what the platform received.
                    drSucceed["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    drSucceed["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    drSucceed["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(drSucceed);
                    successCount++;
                }

            }


            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个",
                Utils.DateTimeNowString(),
                successCount, ChangeDataRows.Count - successCount - dtNochangeSKU.Rows.Count, dtNochangeSKU.Rows.Count));

            return dtNochangeSKU;
        }

        /// <summary>
        /// Returns true when either the deal or the mall part of the response reports status 0, and
        /// false on any error or exception.
        /// </summary>
        bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity)
        {

            // The entry starts as "成功" with IsSuccess false; it is overwritten with a failure
            // reason unless a status check succeeds.
            KS2_StockLog ks2_StockLog = new KS2_StockLog();
            ks2_StockLog.Barcode = barcode;
            ks2_StockLog.FailMessage = "成功";
            ks2_StockLog.IsSuccess = false;
            ks2_StockLog.KSCustomer_ID = ksCustomer_ID;
            ks2_StockLog.LastUpdateTime = DateTime.Now;
            ks2_StockLog.OnlineQuantity = webQuantity;
            // IsAutoUpdate comes from the base class and marks the entry as an automatic or a
            // manual sync.
            ks2_StockLog.SyncType =IsAutoUpdate ? "自动" : "手工";
            ks2_StockLog.UpdateQuantity = quantity;
            ks2_StockLog.WebGoods_Name = webGoods_Name;
            ks2_StockLog.WebGoods_No = webGoods_No;

            string resultJson = string.Empty;

            try
            {
                // Clamped again here because the caller passes the raw quantity; the log keeps the
                // unclamped value in UpdateQuantity.
                if (quantity < 0)
                {
                    quantity = 0;
                }

                resultJson = _apiClient.UpdateSkuStock(barcode, quantity);

                // A response that is not a JSON object yields null here, and indexing it then ends
                // in the catch block.
                var objResult = JsonConvert.DeserializeObject(resultJson) as JObject;

                // Any top-level error other than "0" throws with the platform's message, which
                // becomes the failure reason.
                if (ConvertService.ConvertToString(objResult["error"]) != "0")
                {
                    throw new Exception(objResult["message"].ToString());
                }

                if (objResult["message"] == null)
                {
                    throw new Exception("不包含节点“message”");
                }

                string message = string.Empty;
                // Deal and mall are checked independently, and one success is enough. For example,
                // deal status 0 with mall status 1 gives IsSuccess true, and the mall msg is
                // discarded.
                if (objResult["message"]["deal"] != null)
                {
                    if (objResult["message"]["deal"]["status"].ToString() == "0")
                    {
                        ks2_StockLog.IsSuccess = true;
                    }
                    else
                    {
                        message += objResult["message"]["deal"]["msg"].ToString();
                    }
                }
                if (objResult["message"]["mall"] != null)
                {
                    if (objResult["message"]["mall"]["status"].ToString() == "0")
                    {
                        ks2_StockLog.IsSuccess = true;
                    }
                    else
                    {
                        message += objResult["message"]["mall"]["msg"].ToString();
                    }
                }

                // The failure reason joins the msg of every part that failed, with no separator.
                if (!ks2_StockLog.IsSuccess)
                {
                    ks2_StockLog.FailMessage = "失败，原因：" + message;
                }

                return ks2_StockLog.IsSuccess;
            }
            catch (Exception ex)
            {
                // The raw response goes to the general log; it is still empty if UpdateSkuStock
                // itself threw.
                ks2_StockLog.IsSuccess = false;
                ks2_StockLog.FailMessage = "失败，原因：" + ex.ToString();
                Log.SaveLog("同步库存失败", resultJson);
                return false;
            }
            finally
            {
                // Runs after every return or catch, so each attempt produces exactly one stock log
                // entry.
                _dalKS2_StockLog.SaveStockLogAsync(ks2_StockLog);
            }
        }

        /// <summary>
        /// 合并字典
        /// </summary>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <returns></returns>
        public IDictionary<string, int> MergeDictionary(IDictionary<string, int> first, IDictionary<string, int> second)
        {
            // Entries already in first take priority; second only adds keys that are missing, and
            // first is modified and returned. For example, {a:1} merged with {a:5, b:2} gives
            // {a:1, b:2}, and a null first starts from an empty dictionary.
            if (first == null) first = new Dictionary<string, int>();
            if (second == null) return first;
            foreach (KeyValuePair<string, int> item in second)
            {
                if (!first.ContainsKey(item.Key)) first.Add(item.Key, item.Value);
            }
            return first;
        }
    }
}
