/*
 * Pushes local stock quantities for a set of barcodes to the ShangPin platform for one shop.
 * Upload drives the run: it retries whatever the private UploadStock pass returns up to three more
 * times, then writes the accepted quantities back through UpdateWebQuantity and saves the
 * last-upload time. Each pass downloads related orders, reads local stock, keeps the SKUs whose
 * clamped quantity differs from the chosen baseline, and sends each one through the per-SKU
 * UploadStock overload, which logs the attempt. Accepted rows go into a table shared across passes
 * by ref, and all progress goes to one StringBuilder saved as a single log entry in Upload's
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Kingshop.Entity;
using Kingshop.Dal;
using Kingshop.IApi;
using CommonExtend;
using Kingshop.Api.ShangPin;

namespace Kingshop.Api
{
    ///<summary>
    ///线上库存
    ///</summary>
    public class StockShangPin : Stock, IStock
    {
        /// <summary>
        /// Platform client created from the shop settings; its UpdateStock call is the only
        /// platform request this class makes directly.
        /// </summary>
        private ApiClient _apiClient;
        public StockShangPin(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 上传指定条形码库存
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult apiResult = new ApiResult();

            // Collects every SKU accepted across the first pass and the retries; its WebQuantity
            // and LastSyncQuantity hold the quantity sent, clamped to 0.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]尚品平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                System.Data.DataTable dtFailToUpdate = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                int tryTime = 3;
                // At most three retries. Each writes the pending rows through UpdateWebQuantity
                // before resending only those rows, and the returned table replaces
                // dtFailToUpdate.
                while (dtFailToUpdate.Rows.Count > 0 && tryTime > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtFailToUpdate.Rows.Count.ToString()));
                    int rows = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtFailToUpdate);
                    dtFailToUpdate = UploadStock(ref dtUploadSucceed, ref sb, dtFailToUpdate);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtFailToUpdate.Rows.Count.ToString()));
                    tryTime--;
                }
                if (dtFailToUpdate.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (System.Data.DataRow dr in dtFailToUpdate.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }

                // Accepted quantities are persisted in one call after all passes; unlike the Secoo
                // flow, no auto-listing step follows.
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    int rows = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }

                // Reached only if nothing above threw, so a failed run does not update the
                // last-upload time.
                new KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_LastUploadStockTime, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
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
                // Always runs, so the trace, including any exception message and stack trace, is
                // saved once per Upload call.
                Log.SaveLog("线上库存同步", sb.ToString());
            }
            return apiResult;
        }

        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            DataTable dtFailUpdate = new System.Data.DataTable();
            dtFailUpdate.Columns.Add("WebBarcodeNum");
            dtFailUpdate.Columns.Add("WebQuantity");
            dtFailUpdate.Columns.Add("Barcode");

            Tool ht = new Tool();
            // Related orders are downloaded before local stock is read; a negative result code
            // throws and ends the run with Code -1.
            ApiResult apiResult = ht.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (apiResult.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + apiResult.Msg);
            }
            DataTable dtStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtStock.Rows.Count.ToString()));

            //库存比较方式
            int comparisonMode = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, comparisonMode));

            //判断相等的
            List<DataRow> needUploadSKU = new List<DataRow>();
            foreach (DataRow dr in dtStock.Rows)
            {
                int wMsgCntUnSent = ConvertService.ConvertToInt(dr["Quantity"]);
                int lastQuantity = ConvertService.ConvertToInt(dr["LastSyncQuantity"]);
                if (comparisonMode == 1)
                {
                    lastQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                }

                // Negative local stock counts as 0, so Quantity -4 against a baseline of 0 is
                // skipped as unchanged, while Quantity 6 against 2 is queued.
                if (wMsgCntUnSent < 0)
                {
                    wMsgCntUnSent = 0;
                }
                if (wMsgCntUnSent == lastQuantity)
                {
                    continue;
                }

                needUploadSKU.Add(dr);
            }
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), needUploadSKU.Count.ToString()));

            int successCount = 0;
            foreach (DataRow dr in needUploadSKU)
            {
                string barCode = ConvertService.ConvertToString(dr["Barcode"]);
                string goodsName = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                string wGoods_ID = ConvertService.ConvertToString(dr["WebGoods_No"]);
                string wMsgGoodsId = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                string wMessSku_ID = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                int wMsgCnt = ConvertService.ConvertToInt(dr["WebQuantity"]);
                // Read again without clamping; the per-SKU overload clamps it before sending, and
                // no locked quantity is deducted in this flow.
                int wMsgCntUnSent = ConvertService.ConvertToInt(dr["Quantity"]);
                bool succeed = UploadStock(_ksCustomerEx.KSCustomer_ID, barCode, goodsName, wGoods_ID, wMsgGoodsId, wMessSku_ID, wMsgCnt, wMsgCntUnSent);
                if (succeed)
                {
                    DataRow dur = dtUploadSucceed.NewRow();
                    dur["WebBarcodeNum"] = wMessSku_ID;
                    // The local quantity is recorded as sent, so a negative value is stored as 0.
                    dur["WebQuantity"] = wMsgCntUnSent < 0 ? 0 : wMsgCntUnSent;
                    dur["LastSyncQuantity"] = wMsgCntUnSent < 0 ? 0 : wMsgCntUnSent;
                    dur["Barcode"] = barCode;
                    dtUploadSucceed.Rows.Add(dur);
                    successCount++;
                }
            }
            // The failed count is derived as queued minus succeeded minus rows awaiting retry; for
            // example, 8 queued and 8 succeeded logs 0 failed.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(),
                successCount.ToString(), (needUploadSKU.Count - successCount - dtFailUpdate.Rows.Count).ToString(), dtFailUpdate.Rows.Count.ToString()));

            return dtFailUpdate;
        }

        /// <summary>
        /// 上传库存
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
            // IsAutoUpdate from the base class only selects the automatic or manual label.
            log.SyncType = IsAutoUpdate ? "自动" : "手工";
            log.UpdateQuantity = quantity;
            log.WebGoods_Name = webGoods_Name;
            log.WebGoods_No = webGoods_No;
            try
            {
                if (quantity < 0)
                {
                    quantity = 0;
                }
                bool isSucceed = _apiClient.UpdateStock(webBarCodeNum, quantity);
                return true;
            }
            catch (Exception ex)
            {
                log.IsSuccess = false;
                log.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // Runs on both the true and the false path, so every attempt is logged through the
                // shared DAL's async save.
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
        }
    }
}
