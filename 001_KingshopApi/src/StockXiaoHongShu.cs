/*
 * Pushes this shop's local stock quantities to the XiaoHongShu platform and, when the shop's
 * options allow, puts goods with stock back on sale. Upload calls UploadStock, which first runs a
 * related-order download and then reads local stock for the given barcodes. UploadStock keeps only
 * SKUs whose quantity differs from the comparison value, sends each one through UpLoadStock, and
 * adds successes to a table shared with Upload. Upload then retries any returned rows up to three
 * times, writes the successes back locally, runs the auto-on-sale step and stores the last upload
 * time. Progress goes into one StringBuilder that is logged in finally, and each platform call
 * saves a KS2_StockLog row.
 */
using CommonExtend;
using Kingshop.Api.XiaoHongShu;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingshop.Api
{
    public class StockXiaoHongShu : Stock, IStock
    {
        private readonly XhsClient2 _apiClient;

        public StockXiaoHongShu(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            // Every platform call in this class goes through a client built for this shop's id.
            this._apiClient = new XhsClient2(ksCustomerEx.KSCustomer_ID);
        }

        /// <summary>
        /// 同步商品库存
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            ApiResult result = new ApiResult();
            // Collects every SKU the platform accepted, across the first pass and all retries. Its
            // quantity columns hold the pushed value, which is written back as both WebQuantity
            // and LastSyncQuantity.
            DataTable UploadSucceed_dt = new DataTable();
            UploadSucceed_dt.Columns.Add("WebBarcodeNum");
            UploadSucceed_dt.Columns.Add("WebQuantity");
            UploadSucceed_dt.Columns.Add("LastSyncQuantity");
            UploadSucceed_dt.Columns.Add("Barcode");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(String.Format("[{0}]开始同步店铺[{1}]小红书平台线上库存，参数：无",
                Utils.DateTimeNowString(), this._ksCustomerEx.KSCustomer_ID));
            try
            {
                #region 更新库存部分

                // Any exception from UploadStock, including a failed pre-sync order download,
                // jumps to the catch. In that case no local write, auto-on-sale step or
                // LastUploadStockTime save takes place.
                DataTable UpStockreUpdate_dt = UploadStock(ref UploadSucceed_dt, ref sb, dtBarcode);

                int reUpdate = 3;
                // At most three retry passes run. Each pass re-reads stock only for the rows still
                // returned and hands its own leftovers to the next pass.
                while (UpStockreUpdate_dt.Rows.Count > 0 && reUpdate > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), UpStockreUpdate_dt.Rows.Count.ToString()));
                    // Before each retry, the web quantities of the pending rows are written
                    // locally.
                    int rowsaffected = _dalKS2_OnlineGoods.UpdateWebQuantity(this._ksCustomerEx.KSCustomer_ID, UpStockreUpdate_dt);
                    UpStockreUpdate_dt = UploadStock(ref UploadSucceed_dt, ref sb, UpStockreUpdate_dt);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理",
                        Utils.DateTimeNowString(), UpStockreUpdate_dt.Rows.Count.ToString()));

                    reUpdate = reUpdate - 1;
                }


                // Rows still pending after the last pass are only listed by barcode in the log.
                if (UpStockreUpdate_dt.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");

                    foreach (DataRow dr in UpStockreUpdate_dt.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");

                    }
                    sb.AppendLine();
                }

                //执行本地更新
                if (UploadSucceed_dt.Rows.Count > 0)
                {
                    // One batch write covers the successes from every pass, so the next run
                    // compares against the pushed quantities and skips unchanged SKUs.
                    int rowsaffected = _dalKS2_OnlineGoods.UpdateWebQuantity(this._ksCustomerEx.KSCustomer_ID, UploadSucceed_dt);
                }
                #endregion

                #region 自动上架部分
                if (UploadSucceed_dt.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));
                    //判断自动上架（这个判断包含是否OnlineGoods的GoodsStatus是否为2）
                    DataSet dsOptions = this._dalKS2_StockSync.GetStockScaleOptions(this._ksCustomerEx.KSCustomer_ID);
                    // Auto-on-sale needs the options data set to have rows in both of its first
                    // two tables, with AutoOnSale true on the first row of the second table.
                    // Otherwise the step is only logged as not needed.
                    if (dsOptions.Tables[0].Rows.Count > 0 && dsOptions.Tables[1].Rows.Count > 0 && ConvertService.ConvertToBool(dsOptions.Tables[1].Rows[0]["AutoOnSale"]))
                    {
                        // Only goods among this run's successes are considered. AutoOnSale then
                        // drops any row whose WebQuantity is not above zero.
                        DataTable dtAutoOnSale = this._dalKS2_OnlineGoods.GetWebGoodsNumInStock(_ksCustomerEx.KSCustomer_ID, UploadSucceed_dt);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtAutoOnSale.Rows.Count.ToString()));
                        if (dtAutoOnSale.Rows.Count > 0)
                        {
                            DataTable dtSucceed = AutoOnSale(dtAutoOnSale);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个", Utils.DateTimeNowString(), dtSucceed.Rows.Count.ToString()));
                            //执行本地更新
                            int rowsaffected = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dtSucceed);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }
                }


                #endregion

                // Saved only when every step above finished without throwing.
                new KS2_Options().SaveOptions(this._ksCustomerEx.KSCustomer_ID, EOptionsKey.LastUploadStockTime,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;

                sb.AppendLine(String.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));

                Log.SaveLog("线上库存同步", sb.ToString());
            }
            return result;
        }

        /// <summary>
        /// 调用API更新库存，返回处理失败的记录
        /// </summary>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {

            // 返回值字段
            DataTable UpdateQtyOne_dt = new DataTable();
            UpdateQtyOne_dt.Columns.Add("WebBarcodeNum");
            UpdateQtyOne_dt.Columns.Add("WebQuantity");
            UpdateQtyOne_dt.Columns.Add("Barcode");

            // An order download for the given barcodes runs first. A negative Code aborts the
            // whole sync by throwing, and Upload catches it.
            var retCheck = new Tool().DownloadRelatedOrder(this._ksCustomerEx, dtBarcode);//同步库存try一下先更新订单
            if (retCheck.Code < 0)
                throw new Exception("同步库存前订单下载出错，原因：" + retCheck.Msg);

            DataTable dtStock = this._dalKS2_StockSync.GetKSStock(this._ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine(String.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtStock.Rows.Count.ToString()));

            // 库存同步比较模式
            int UploadStockComparisonMode = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, UploadStockComparisonMode));
            List<DataRow> lstUpdateStock = new List<DataRow>();

            foreach (DataRow drSKU in dtStock.Rows)
            {
                int qty = ConvertService.ConvertToInt(drSKU["Quantity"]);
                int lastsyncqty = ConvertService.ConvertToInt(drSKU["LastSyncQuantity"]);

                if (UploadStockComparisonMode == 1)
                {
                    lastsyncqty = ConvertService.ConvertToInt(drSKU["WebQuantity"]);
                }

                // Negative local stock is treated as 0 before comparing. Example: Quantity -3
                // against a comparison value of 0 counts as equal and is skipped, while Quantity 5
                // against 3 is pushed.
                if (qty < 0)
                {
                    qty = 0;
                }

                if (qty == lastsyncqty)
                {
                    continue;
                }
                lstUpdateStock.Add(drSKU);
            }
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), lstUpdateStock.Count.ToString()));

            int UploadSucceed = 0;
            string Barcode = "";
            string WebGoods_Name = "";
            string WebGoods_No = "";
            string WebGoodsNum = "";
            string WebBarcodeNum = "";
            int WebQuantity = 0;
            int Quantity = 0;

            foreach (DataRow dr in lstUpdateStock)
            {
                Barcode = ConvertService.ConvertToString(dr["Barcode"]);
                WebGoods_Name = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                WebGoods_No = ConvertService.ConvertToString(dr["WebGoods_No"]);
                WebGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                WebBarcodeNum = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                WebQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                Quantity = ConvertService.ConvertToInt(dr["Quantity"]);

                // Quantity is the raw value from the row. UpLoadStock clamps it to 0 itself, and
                // the success row below stores the same clamped value.
                bool ret = UpLoadStock(this._ksCustomerEx.KSCustomer_ID, Barcode, WebGoods_Name, WebGoods_No, WebGoodsNum, WebBarcodeNum, WebQuantity, Quantity);
                if (ret == true)
                {
                    // 记录成功处理的库存
                    DataRow newrow = dtUploadSucceed.NewRow();
                    newrow["WebBarcodeNum"] = WebBarcodeNum;
                    newrow["WebQuantity"] = Quantity < 0 ? 0 : Quantity;
                    newrow["LastSyncQuantity"] = Quantity < 0 ? 0 : Quantity;
                    newrow["Barcode"] = Barcode;
                    dtUploadSucceed.Rows.Add(newrow);

                    // 变成系统更新
                    UploadSucceed++;
                }
            }

            // The failure figure is the selected SKUs minus the successes minus the rows queued
            // for retry.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个",
                Utils.DateTimeNowString(), UploadSucceed.ToString(), (lstUpdateStock.Count - UploadSucceed - UpdateQtyOne_dt.Rows.Count).ToString(), UpdateQtyOne_dt.Rows.Count.ToString()));

            // Upload retries only the rows in this table. A SKU that failed in UpLoadStock is not
            // added to it.
            return UpdateQtyOne_dt;
        }

        /// <summary>
        /// 调用api更新库存
        /// </summary>
        public bool UpLoadStock(string KSCustomer_ID, string Barcode, string WebGoods_Name, string WebGoods_No, string WebGoodsNum, string WebBarcodeNum, int WebQuantity, int Quantity)
        {
            Kingshop.Entity.KS2_StockLog log;
            // Every path, whether success, error reply or exception, writes one stock log and
            // returns a bool. Exceptions are not rethrown to the caller.
            try
            {
                if (Quantity < 0)
                    Quantity = 0;

                // The platform call takes WebGoodsNum, not WebBarcodeNum. An empty or null reply
                // means success, and any other text is the error message.
                string errormsg = this._apiClient.UpdateStockQt(WebGoodsNum, Quantity);

                if (string.IsNullOrEmpty(errormsg))
                {
                    log = new Kingshop.Entity.KS2_StockLog();
                    log.Barcode = Barcode;
                    log.FailMessage = "成功";
                    log.IsSuccess = true;
                    log.KSCustomer_ID = KSCustomer_ID;
                    log.LastUpdateTime = DateTime.Now;
                    log.OnlineQuantity = WebQuantity;
                    // SyncType follows IsAutoUpdate: automatic when true, manual otherwise.
                    if (this.IsAutoUpdate) log.SyncType = "自动"; else log.SyncType = "手工";

                    log.UpdateQuantity = Quantity;
                    log.WebGoods_Name = WebGoods_Name;
                    log.WebGoods_No = WebGoods_No;
                    new Kingshop.Dal.KS2_StockLog().SaveStockLog(log);
                    return true;
                }
                else
                {
                    log = new Kingshop.Entity.KS2_StockLog();
                    log.Barcode = Barcode;
                    log.FailMessage = "失败，原因：" + errormsg;
                    log.IsSuccess = false;
                    log.KSCustomer_ID = KSCustomer_ID;
                    log.LastUpdateTime = DateTime.Now;
                    log.OnlineQuantity = WebQuantity;
                    if (this.IsAutoUpdate) log.SyncType = "自动"; else log.SyncType = "手工";
                    log.UpdateQuantity = Quantity;
                    log.WebGoods_Name = WebGoods_Name;
                    log.WebGoods_No = WebGoods_No;
                    new Kingshop.Dal.KS2_StockLog().SaveStockLog(log);
                    return false;
                }
            }
            catch (Exception ex)
            {
                log = new Kingshop.Entity.KS2_StockLog();
                log.Barcode = Barcode;
                // FailMessage receives the full exception text, including the stack trace.
                log.FailMessage = "失败，原因：" + ex.ToString();
                log.IsSuccess = false;
                log.KSCustomer_ID = KSCustomer_ID;
                log.LastUpdateTime = DateTime.Now;
                log.OnlineQuantity = WebQuantity;
                if (this.IsAutoUpdate) log.SyncType = "自动"; else log.SyncType = "手工";
                log.UpdateQuantity = Quantity;
                log.WebGoods_Name = WebGoods_Name;
                log.WebGoods_No = WebGoods_No;
                new Kingshop.Dal.KS2_StockLog().SaveStockLog(log);
                return false;
            }
        }

        /// <summary>
        /// 自动上架
        /// 返回已上架成功条码集合
        /// </summary>
        private DataTable AutoOnSale(DataTable dtAutoOnSale)
        {
            // The returned table holds only the Barcode column. Upload passes it to
            // UpdateGoodsStatus to mark those goods locally.
            DataTable dt = new DataTable();
            dt.Columns.Add("Barcode");
            string Barcode = "";
            string WebGoods_Name = "";
            string WebGoods_No = "";
            string WebGoodsNum = "";
            int WebQuantity = 0;
            bool bRet = false;

            foreach (DataRow dr in dtAutoOnSale.Rows)
            {
                Barcode = ConvertService.ConvertToString(dr["Barcode"]);
                WebGoods_Name = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                WebGoods_No = ConvertService.ConvertToString(dr["WebGoods_No"]);
                WebGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                WebQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);

                //大于0时才可以上架
                if (WebQuantity > 0)
                {
                    bRet = AutoOnSale(_ksCustomerEx.KSCustomer_ID, Barcode, WebGoods_Name, WebGoods_No, WebGoodsNum, WebQuantity);
                    if (bRet)
                    {
                        DataRow drBarcode = dt.NewRow();
                        drBarcode["Barcode"] = Barcode;
                        dt.Rows.Add(drBarcode);
                    }
                }
            }
            return dt;
        }

        private bool AutoOnSale(string ksCustomer_ID, string barcode,
       string webGoods_Name, string webGoods_No, string webGoodsNum, int webQuantity)
        {
            // The log starts out as a success and is changed on failure. The finally block saves
            // it on every path, after the return value is fixed, through the async save.
            Kingshop.Entity.KS2_StockLog log = new Kingshop.Entity.KS2_StockLog();
            log.Barcode = barcode;
            log.FailMessage = "自动上架成功!";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            log.OnlineQuantity = webQuantity;
            log.SyncType = this.IsAutoUpdate ? "自动" : "手工";

            log.WebGoods_Name = webGoods_Name;
            log.WebGoods_No = webGoods_No;

            string response = string.Empty;
            try
            {
                // Passing true asks the platform to make the goods available. An empty or null
                // reply counts as success.
                string message = this._apiClient.SetAvailable(webGoodsNum, true);

                if (!string.IsNullOrEmpty(message))
                {
                    log.IsSuccess = false;
                    log.FailMessage = string.Format("自动上架失败，原因：{0}", message);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                log.IsSuccess = false;
                log.FailMessage = "自动上架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
        }

        public void UpO2oLoadStock(string O2oCustomerID,DataTable dtBarcode)
        {
            // Does nothing for this platform.
            return;
        }

    }
}
