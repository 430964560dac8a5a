/*
 * Pushes local stock quantities for a set of barcodes to the Secoo platform for one shop and, when
 * the shop's settings ask for it, relists goods that are back in stock. Upload drives the run by
 * calling the private UploadStock. That pass downloads related orders, reads local stock, picks
 * the SKUs whose quantity differs from the comparison baseline, and sends each one through
 * UpLoadStock after subtracting the platform's locked quantity. Accepted rows go into a table
 * shared by ref, are written back through UpdateWebQuantity, and then feed the auto-listing step.
 * Every step appends to one StringBuilder, which is saved as a single log entry when Upload ends,
 * whether or not it threw.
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
using Kingshop.Api.Secoo;

namespace Kingshop.Api
{
    ///<summary>
    ///线上库存
    ///</summary>
    public class StockSecoo : Stock, IStock
    {
        /// <summary>
        /// Platform client built from the same shop settings as the base class; it serves the
        /// locked-stock lookup, the stock update and the listing call.
        /// </summary>
        private ApiClient _apiClient;
        public StockSecoo(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 上传指定条形码库存
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            // Code is set to 1 only after every step below completes, and to -1 with Msg filled if
            // any of them throws.
            ApiResult apiResult = new ApiResult();

            // Shared accumulator: UploadStock appends one row per SKU the platform accepted,
            // across the first pass and any retries. The table is then persisted and used to pick
            // goods to relist.
            DataTable dtUploadSucceed = new DataTable();
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]寺库平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                // An exception anywhere in this block jumps to the catch and skips the remaining
                // steps, including saving the last-upload time.
                System.Data.DataTable dtFailToUpdate = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode);
                // Allows at most three extra passes. Each one first writes the pending rows
                // through UpdateWebQuantity, then re-runs UploadStock on only those rows, and its
                // result replaces dtFailToUpdate.
                int tryTime = 3;
                while (dtFailToUpdate.Rows.Count > 0 && tryTime > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dtFailToUpdate.Rows.Count.ToString()));
                    int rows = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtFailToUpdate);
                    dtFailToUpdate = UploadStock(ref dtUploadSucceed, ref sb, dtFailToUpdate);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dtFailToUpdate.Rows.Count.ToString()));
                    tryTime--;
                }
                // Barcodes still pending after the retries are only listed in the log, comma
                // separated; apiResult does not report them.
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

                // Persists the accepted quantities for every SKU collected across all passes in
                // one call.
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    int rows = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }

                // Relisting is considered only when at least one SKU was uploaded, and only the
                // rows in dtUploadSucceed are candidates.
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));
                    DataSet dsSetting = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                    // Table 0 having any row gates the check, and the flag is read from row 0 of
                    // table 1 only when table 1 has a row; otherwise no relisting is done.
                    if (dsSetting.Tables[0].Rows.Count > 0 && dsSetting.Tables[1].Rows.Count > 0 && ConvertService.ConvertToBool(dsSetting.Tables[1].Rows[0]["AutoOnSale"]))
                    {
                        // The DAL picks which uploaded goods should be listed; AutoOnSale then
                        // attempts only those whose WebQuantity is above zero.
                        DataTable dtAutoOnSale = _dalKS2_OnlineGoods.GetWebGoodsNumInStock(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtAutoOnSale.Rows.Count.ToString()));
                        if (dtAutoOnSale.Rows.Count > 0)
                        {
                            DataTable dtAutoOnSaleSuccess = AutoOnSale(dtAutoOnSale);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个", Utils.DateTimeNowString(), dtAutoOnSaleSuccess.Rows.Count.ToString()));
                            // Only barcodes the platform accepted for listing are passed on for
                            // the goods status update.
                            int rows = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dtAutoOnSaleSuccess);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }
                }
                // Recorded only when the whole run succeeded, since any exception jumps past this
                // line.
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
                // Runs on success and failure alike, so each Upload call makes one Log.SaveLog
                // call carrying the whole trace, including exception details.
                Log.SaveLog("线上库存同步", sb.ToString());
            }
            return apiResult;
        }

        /// <summary>
        /// Runs one upload pass over the given barcodes. It appends accepted SKUs to
        /// dtUploadSucceed, writes progress to sb, and returns the retry table created here, whose
        /// columns are the ones Upload's retry loop reads.
        /// </summary>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            DataTable dtFailUpdate = new System.Data.DataTable();
            dtFailUpdate.Columns.Add("WebBarcodeNum");
            dtFailUpdate.Columns.Add("WebQuantity");
            dtFailUpdate.Columns.Add("Barcode");

            Tool ht = new Tool();
            // Orders related to these barcodes are downloaded before local stock is read. A
            // negative result code throws, and Upload's catch turns that into Code -1 for the
            // whole run.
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

                // Negative local stock is treated as 0 for the comparison. For example, Quantity
                // -3 against a baseline of 0 counts as equal and is skipped, while Quantity 5
                // against 3 is queued.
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
                int wMsgCntUnSent = ConvertService.ConvertToInt(dr["Quantity"]);


                //获取寺库可下单库存
                int lockQuantity;
                // The platform reports a locked quantity for the barcode, which is subtracted from
                // local stock before sending. Quantity 5 with 2 locked sends 3; Quantity 1 with 3
                // locked gives -2, which UpLoadStock sends as 0.
                int secooStock = _apiClient.GetSecooStock(barCode, out lockQuantity);
                wMsgCntUnSent -= lockQuantity;
                bool succeed = UpLoadStock(_ksCustomerEx.KSCustomer_ID, barCode, goodsName, wGoods_ID, wMsgGoodsId, wMessSku_ID, wMsgCnt, wMsgCntUnSent);
                if (succeed)
                {
                    DataRow dur = dtUploadSucceed.NewRow();
                    dur["WebBarcodeNum"] = wMessSku_ID;
                    // The recorded quantity is after the lock deduction and, like the value sent
                    // by UpLoadStock, clamped to 0. A result of -1 is stored as 0.
                    dur["WebQuantity"] = wMsgCntUnSent < 0 ? 0 : wMsgCntUnSent;
                    // Both columns get the same post-deduction value, so the table handed to
                    // UpdateWebQuantity carries it as both the online and the last-synced
                    // quantity.
                    dur["LastSyncQuantity"] = wMsgCntUnSent < 0 ? 0 : wMsgCntUnSent;
                    dur["Barcode"] = barCode;
                    dtUploadSucceed.Rows.Add(dur);
                    successCount++;
                }
            }
            // The failed count is derived rather than counted: SKUs queued minus successes minus
            // rows awaiting retry. For example, 10 queued, 7 succeeded and 0 to retry logs 3
            // failed.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(),
                successCount.ToString(), (needUploadSKU.Count - successCount - dtFailUpdate.Rows.Count).ToString(), dtFailUpdate.Rows.Count.ToString()));

            return dtFailUpdate;
        }

        /// <summary>
        /// 上传库存
        /// </summary>
        public bool UpLoadStock(string KSCustomer_ID, string Barcode, string WebGoods_Name, string WebGoods_No, string WebGoodsNum, string WebBarcodeNum, int WebQuantity, int Quantity)
        {
            try
            {
                if (Quantity < 0) Quantity = 0;
                var result = _apiClient.UpdateSotck(WebBarcodeNum, Quantity);
                if (result.success)
                {
                    Kingshop.Entity.KS2_StockLog log = new Kingshop.Entity.KS2_StockLog();
                    log.Barcode = Barcode;
                    log.FailMessage = "成功";
                    log.IsSuccess = true;
                    log.KSCustomer_ID = KSCustomer_ID;
                    log.LastUpdateTime = DateTime.Now;
                    // OnlineQuantity keeps the quantity that was online before the call, while
                    // UpdateQuantity below holds the clamped value actually sent.
                    log.OnlineQuantity = WebQuantity;
                    // IsAutoUpdate comes from the base class and only labels the log entry as
                    // automatic or manual.
                    if (IsAutoUpdate)
                        log.SyncType = "自动";
                    else
                        log.SyncType = "手工";
                    log.UpdateQuantity = Quantity;
                    log.WebGoods_Name = WebGoods_Name;
                    log.WebGoods_No = WebGoods_No;
                    // If saving this success log throws, control moves to the catch below, which
                    // saves a second entry marked failed and returns false.
                    new Kingshop.Dal.KS2_StockLog().SaveStockLog(log);
                    return true;
                }
                else
                {
                    Kingshop.Entity.KS2_StockLog log = new Kingshop.Entity.KS2_StockLog();
                    log.Barcode = Barcode;
                    log.FailMessage = "失败，原因：" + result.error_code + "   " + result.error_msg;
                    log.IsSuccess = false;
                    log.KSCustomer_ID = KSCustomer_ID;
                    log.LastUpdateTime = DateTime.Now;
                    log.OnlineQuantity = WebQuantity;
                    if (IsAutoUpdate)
                        log.SyncType = "自动";
                    else
                        log.SyncType = "手工";
                    log.UpdateQuantity = Quantity;
                    log.WebGoods_Name = WebGoods_Name;
                    log.WebGoods_No = WebGoods_No;
                    new Kingshop.Dal.KS2_StockLog().SaveStockLog(log);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Kingshop.Entity.KS2_StockLog log = new Kingshop.Entity.KS2_StockLog();
                log.Barcode = Barcode;
                log.FailMessage = "失败，原因：" + ex.ToString();
                log.IsSuccess = false;
                log.KSCustomer_ID = KSCustomer_ID;
                log.LastUpdateTime = DateTime.Now;
                log.OnlineQuantity = WebQuantity;
                if (IsAutoUpdate)
                    log.SyncType = "自动";
                else
                    log.SyncType = "手工";
                log.UpdateQuantity = Quantity;
                log.WebGoods_Name = WebGoods_Name;
                log.WebGoods_No = WebGoods_No;
                new Kingshop.Dal.KS2_StockLog().SaveStockLog(log);
                return false;
            }
        }

        /// <summary>
        /// 自动上架
        /// </summary>
        private DataTable AutoOnSale(DataTable dtAutoOnSale)
        {
            DataTable dtSucceed = new DataTable();
            dtSucceed.Columns.Add("Barcode");

            int i = 0;
            foreach (DataRow dr in dtAutoOnSale.Rows)
            {
                string barcode = ConvertService.ConvertToString(dr["Barcode"]);
                string webGoods_Name = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                string wGoods_ID = ConvertService.ConvertToString(dr["WebGoods_No"]);
                string wMsgGoodsId = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                int wMsgCnt = ConvertService.ConvertToInt(dr["WebQuantity"]);
                if (wMsgCnt > 0)
                {
                    // The counter is pre-incremented only for attempted rows. With quantities 0, 4
                    // and 2, the second row gets 1 and the third gets 2.
                    bool isSucceed = AutoOnSale(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name, wGoods_ID, wMsgGoodsId, wMsgCnt, ++i);
                    if (isSucceed)
                    {
                        DataRow drAsc = dtSucceed.NewRow();
                        drAsc["Barcode"] = barcode;
                        dtSucceed.Rows.Add(drAsc);
                    }
                }
            }
            return dtSucceed;
        }

        /// <summary>
        /// Lists one item through OnSale and returns whether the platform reported success.
        /// </summary>
        private bool AutoOnSale(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, int webQuantity, int tradeNo)
        {
            // The log is filled as a success up front, and only the failure paths overwrite
            // IsSuccess and FailMessage; UpdateQuantity is never set for listing entries.
            Kingshop.Entity.KS2_StockLog log = new Kingshop.Entity.KS2_StockLog();
            log.Barcode = barcode;
            log.FailMessage = "自动上架成功!";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            log.OnlineQuantity = webQuantity;
            log.SyncType = IsAutoUpdate ? "自动" : "手工";
            log.WebGoods_Name = webGoods_Name;
            log.WebGoods_No = webGoods_No;
            try
            {
                var result = _apiClient.OnSale(tradeNo, barcode);
                if (!result.success)
                {
                    log.IsSuccess = false;
                    log.FailMessage = string.Format("自动上架失败，原因：{0} {1}", result.error_code, result.error_msg);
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
                log.FailMessage = "自动上架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // Runs after every return and after a caught exception, so each listing attempt
                // leaves one log entry. It saves through the shared DAL's async method rather than
                // a new DAL instance.
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
        }
    }
}
