/*
 * Pushes local stock quantities for a shop's barcodes to the Taobao platform and records what
 * happened. Upload first decides whether delta updates are allowed. It then calls UploadStock up
 * to four times, and each pass re-syncs the barcodes the previous pass failed. UploadStock
 * compares local with online quantities, delists goods whose changed SKUs are all out of stock,
 * and sends each changed SKU through UploadStockWithResult, which applies promotion-rule locks and
 * reads platform error codes. Synced rows are gathered in one shared table, written back, and used
 * to relist goods that are back in stock; isIncrement travels by reference through all these
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingshop.Dal;
using Top.Api.Response;
using Kingshop.Api.Taobao;
using System.IO;
using Kingshop.Entity;
using KS2_StockLog = Kingshop.Entity.KS2_StockLog;
using CommonExtend;
using System.Data;
using Top.Api.Parser;

namespace Kingshop.Api
{
    /// <summary>
    /// Stock uploader for one Taobao shop. The shop record _ksCustomerEx, the data-access members
    /// such as _dalKS2_OnlineGoods, _dalKS2_StockSync and _dalKS2_StockLog, and IsAutoUpdate are
    /// not declared here, so they come from the Stock base class.
    /// </summary>
    public class StockTaobao : Stock, Kingshop.IApi.IStock
    {
        /// <summary>
        /// Platform client built from the same shop record; every call below also passes the shop's
        /// SessionKey.
        /// </summary>
        private readonly Kingshop.Api.Taobao.ApiClient _apiClient;
        /// <summary>
        /// Used only to read live online SKU quantities, when a decrease-lock rule or a delta
        /// update needs the platform's current value.
        /// </summary>
        private readonly GoodsTaobao _goodsTaobao;

        public StockTaobao(Kingshop.Entity.KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            // Both helpers are bound to the shop passed in, so an instance serves exactly one
            // shop.
            _apiClient = new Kingshop.Api.Taobao.ApiClient(ksCustomerEx);
            _goodsTaobao = new GoodsTaobao(ksCustomerEx);
            // Optional list of extra error codes, one per line, that are treated like the built-in
            // activity-lock codes in lstRuleErrorCode. When the file is missing, only the built-in
            // list is used.
            string rulepath = System.AppDomain.CurrentDomain.BaseDirectory + "\\ConfigFiles\\TaobaoGoodsRule.txt";
            if (System.IO.File.Exists(rulepath))
            {
                string[] rulelines = System.IO.File.ReadAllLines(rulepath);
                foreach (string rul in rulelines)
                {
                    // Lines are trimmed before the duplicate check. The list is static, so
                    // constructing another instance re-reads the file but adds nothing already
                    // present, and the list does not grow with each instance.
                    if (!string.IsNullOrWhiteSpace(rul) && !lstRuleErrorCode.Contains(rul.Trim()))
                    {
                        lstRuleErrorCode.Add(rul.Trim());
                    }
                }
            }
        }

        #region 上传库存相关

        /// <summary> 
        /// 更新线上库存，按条形码批量
        /// </summary>
        /// <param name="dtBarcode">条形码列表(字段：barcode)</param>
        public Entity.ApiResult Upload(System.Data.DataTable dtBarcode)
        {
            Entity.ApiResult wr = new Entity.ApiResult();
            Dal.KS2_Options ko = new Dal.KS2_Options();
            // Collects every row that ended in sync, whether uploaded or already matching, across
            // all passes. UploadStock receives it by reference and appends to it. At the end it
            // drives the write-back and the auto-relist step.
            System.Data.DataTable dtWebBarcodeNum = new System.Data.DataTable();
            dtWebBarcodeNum.Columns.Add("WebBarcodeNum");
            dtWebBarcodeNum.Columns.Add("WebQuantity");
            dtWebBarcodeNum.Columns.Add("LastSyncQuantity");
            dtWebBarcodeNum.Columns.Add("Barcode");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]淘宝平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            // isIncrement has three states: 1 means delta updates are allowed, 0 means they are
            // forbidden, and 2 means a delta update was actually sent during this run.
            int isIncrement = 1;//可以增量更新库存
            #region 判断是否需要增量更新库存
            // Delta updates are blocked outright when IsNotAutoIncrementStock is set. Otherwise
            // they are blocked for an interval after the last recorded delta run, and any interval
            // below 1 hour is raised to 1. Example: last run at 10:00 with
            // AutoIncrementStockInterval 0 gives a 1-hour window, so isIncrement is 0 until 11:00.
            // A missing or unparsable last time leaves it at 1.
            if (!ConvertService.ConvertToBool(ko.GetOptionsData("IsNotAutoIncrementStock")))
            {
                string strLast = ko.GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.LastIncrementStockTime);
                if (!string.IsNullOrWhiteSpace(strLast))
                {
                    DateTime dtLast;
                    if (DateTime.TryParse(strLast, out dtLast))
                    {
                        int interval = ConvertService.ConvertToInt(ko.GetOptionsData("AutoIncrementStockInterval"));
                        if (DateTime.Now < dtLast.AddHours(interval < 1 ? 1 : interval))
                        {
                            isIncrement = 0;
                        }
                    }
                }
            }
            else
            {
                isIncrement = 0;
            }
            #endregion
            try
            {
                // First pass over the requested barcodes. It returns the rows that failed, each
                // still carrying its previous WebQuantity and LastSyncQuantity.
                System.Data.DataTable dt = UploadStock(ref dtWebBarcodeNum, ref sb, dtBarcode, ref isIncrement);
                // At most three retries, so up to four passes in all. The loop stops early once a
                // pass leaves nothing failed.
                int tryNum = 3;
                while (dt.Rows.Count > 0 && tryNum > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), dt.Rows.Count));
                    // Before each retry, the failed rows and their earlier quantities are written
                    // back through UpdateWebQuantity. The next GetKSStock comparison then reads
                    // stored values that match those rows.
                    int lastNum = this._dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dt);
                    // The failed table also serves as the barcode list for the next pass, because
                    // it has a Barcode column.
                    dt = UploadStock(ref dtWebBarcodeNum, ref sb, dt, ref isIncrement);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), dt.Rows.Count));
                    tryNum--;
                }
                // Barcodes still failing after the retries are only listed in the run log. They do
                // not change wr.Code, so the result still reports success.
                if (dt.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (System.Data.DataRow dr in dt.Rows)
                    {
                        sb.Append(dr["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }

                if (dtWebBarcodeNum.Rows.Count > 0)
                {
                    // Saves the new quantities of all synced SKUs in one batch, after every pass
                    // has finished.
                    int num = this._dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtWebBarcodeNum);
                }

                if (dtWebBarcodeNum.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));
                    System.Data.DataSet dsScaleOptions = this._dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                    // Auto-relist runs only when the scale options return rows in both tables and
                    // the first row of the second table has AutoOnSale set.
                    if (dsScaleOptions.Tables[0].Rows.Count > 0 && dsScaleOptions.Tables[1].Rows.Count > 0 && ConvertService.ConvertToBool(dsScaleOptions.Tables[1].Rows[0]["AutoOnSale"]))
                    {
                        // The store picks, from the synced SKUs, the goods to put back on sale.
                        // AutoOnSale then skips any candidate whose WebQuantity is 0 or less.
                        System.Data.DataTable dtAutoOn = this._dalKS2_OnlineGoods.GetWebGoodsNumInStock(_ksCustomerEx.KSCustomer_ID, dtWebBarcodeNum);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtAutoOn.Rows.Count));
                        if (dtAutoOn.Rows.Count > 0)
                        {
                            System.Data.DataTable dtAutoOnSucceed = AutoOnSale(dtAutoOn);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个", Utils.DateTimeNowString(), dtAutoOnSucceed.Rows.Count));

                            // Only goods the platform actually relisted are passed on for their
                            // status to be updated.
                            int autoUpdate = this._dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, dtAutoOnSucceed);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }
                }

                // The upload time is saved on every run that gets this far, even when some
                // barcodes stayed unsynced.
                ko.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.LastUploadStockTime, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // The value 2 is set only in the delta branch of UploadStockWithResult. A run
                // without any delta update keeps the old time, so the interval check in Upload
                // keeps measuring from the earlier delta run.
                if (isIncrement == 2)//只在增量执行且线上存在库存不一致后才记录最新增量更新时间
                {
                    ko.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.LastIncrementStockTime, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                wr.Code = 1;
            }
            catch (System.Exception ex)
            {
                // Any exception ends the whole run with Code -1, including a failed order download
                // inside UploadStock. Option saves that come after the failing point are skipped.
                wr.Code = -1;
                wr.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                // The log is written once, in finally, so the trace of the whole run is saved on
                // success and on failure alike.
                CommonExtend.Log.SaveLog("线上库存同步", sb.ToString());
            }
            return wr;
        }

        /// <summary>
        /// Shared by all instances. It holds only an empty table with the promotion-rule log
        /// schema, which UploadStockWithResult clones to get a fresh empty table without rebuilding
        /// the schema.
        /// </summary>
        private static DataCache<System.Data.DataTable> _dataCache = new DataCache<System.Data.DataTable>(false);

        /// <summary>
        /// Sub-error codes meaning the platform refused the quantity change because of an activity
        /// lock. The constructor may add more codes from the config file, and matching against this
        /// list ignores case.
        /// </summary>
        private readonly static List<string> lstRuleErrorCode = new List<string>() { "isv.item-quantity-update-fail-in-activity-tmall", "isv.sku-quantity-update-fail-in-activity-tmall", "isv.sku-quantity-update-fail-in-activity", "isv.item-quantity-update-fail-in-activity", "isv.sku-quantity-lock-in-activity", "isv.item-quantity-lock-in-activity" };

        /// <summary>
        /// 更新指定条形码的淘宝平台线上库存
        /// </summary>
        /// <param name="dtBarcode">需要同步的条形码列表</param>
        /// <returns>同步失败条形码列表</returns>
        private System.Data.DataTable UploadStock(ref System.Data.DataTable dtUploadSucceed, ref StringBuilder sb, System.Data.DataTable dtBarcode, ref int isIncrement)
        {
            // Orders related to these barcodes are downloaded before any stock is read. A negative
            // Code aborts the pass with an exception, which Upload catches.
            Tool tool = new Tool();
            var res = tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (res.Code < 0)
            {
                throw new System.Exception("同步库存前订单下载出错，原因：" + res.Msg);
            }

            // Returned to the caller. It has the same columns as the succeeded table, so it can be
            // written back and reused as the next barcode list.
            System.Data.DataTable dtUploadFail = new System.Data.DataTable();
            dtUploadFail.Columns.Add("WebBarcodeNum");
            dtUploadFail.Columns.Add("WebQuantity");
            dtUploadFail.Columns.Add("LastSyncQuantity");
            dtUploadFail.Columns.Add("Barcode");
            // One row per SKU, with the local Quantity, WebQuantity, LastSyncQuantity and the
            // online identifiers read in the loops below.
            System.Data.DataTable dt = this._dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            // Stock distribution per barcode. It is used only to append a breakdown to each SKU's
            // log entry.
            System.Data.DataSet dsOuterStock = this._dalKS2_StockSync.GetPlugin_OuterStockData(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dt.Rows.Count));
            System.Collections.Generic.List<DataRow> lstUpdate = new List<DataRow>();

            // Mode 1 compares local stock with the stored online quantity. Any other value
            // compares it with the quantity from the last successful sync.
            int compareMode = ConvertService.ConvertToInt(new Kingshop.Dal.KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine($"{_ksCustomerEx.KSCustomer_ID}:同步库存比较方式-{compareMode}");

            #region 1.比较本地与线上的库存
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                int ksQuantity = ConvertService.ConvertToInt(dr["Quantity"]);
                int lastSyncQuantity = ConvertService.ConvertToInt(dr["LastSyncQuantity"]);
                if (compareMode == 1)
                {
                    lastSyncQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                }
                // Negative local stock counts as 0. So a SKU at -2 whose comparison value is 0 is
                // treated as already in sync.
                if (ksQuantity < 0)
                {
                    ksQuantity = 0;
                }
                if (ksQuantity == lastSyncQuantity)//数量相同跳过
                {
                    // Matching SKUs with stock above 0 still count as synced, which also makes
                    // them candidates for auto-relist. Matching SKUs at zero stock go into neither
                    // table.
                    if (ksQuantity > 0)
                    {
                        DataRow drData = dtUploadSucceed.NewRow();
                        drData["WebBarcodeNum"] = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                        drData["WebQuantity"] = ksQuantity;
                        drData["LastSyncQuantity"] = ksQuantity;
                        drData["Barcode"] = ConvertService.ConvertToString(dr["Barcode"]);
                        dtUploadSucceed.Rows.Add(drData);
                    }
                    continue;
                }
                lstUpdate.Add(dr);
            }
            #endregion

            #region 1.1先判断需要自动下架的并优先下架
            // The NotAutoSaleOff flag sits in the first row of the second table. If the data set,
            // that table, the row or the column is missing, auto-delisting stays on.
            var stockScaleDataSet = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
            bool isNotAutoSaleOff = false;
            if (ConvertService.ConvertToInt(stockScaleDataSet?.Tables.Count) > 1 && stockScaleDataSet.Tables[1].Rows.Count > 0 && stockScaleDataSet.Tables[1].Columns.Contains("NotAutoSaleOff"))
            {
                isNotAutoSaleOff = ConvertService.ConvertToBool(stockScaleDataSet.Tables[1].Rows[0]["NotAutoSaleOff"]);
            }
            if (!isNotAutoSaleOff)
            {
                // Delisting runs before any quantity upload. The delisted goods' SKUs stay in
                // lstUpdate, so their zero quantities are still sent afterward.
                int delistingCount = ItemDelisting(ref lstUpdate);
                if (delistingCount > 0)
                {
                    sb.AppendLine($"[{Utils.DateTimeNowString()}]自动下架{delistingCount.ToString()}件宝贝：宝贝的数量为0，自动下架");
                }
            }
            #endregion

            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), lstUpdate.Count));

            int successNum = 0;
            IDictionary<string, int> dictQuoncity = null;

            #region 2.判断商品是否在活动时间中
            System.Data.DataTable dtWebGoodsNum = new System.Data.DataTable();
            dtWebGoodsNum.Columns.Add("WebGoodsNum");
            // Goods numbers of the changed SKUs, one row per SKU, so a goods number can repeat.
            // They are used to fetch the promotion rules of all these goods in one call.
            lstUpdate.ForEach(x => dtWebGoodsNum.Rows.Add(x.Field<string>("WebGoodsNum")));

            //获取commonGoodsPromotionRuleTB
            System.Data.DataTable commonGoodsPromotionRuleTB = new KS2_StockSync().GetGoodsPromotionRule(_ksCustomerEx.KSCustomer_ID, dtWebGoodsNum);

            //获取用于对比线上库存的比较表ruleTB
            List<string> lstRule = new List<string>() { "库存减少锁定规则", "库存禁止修改规则" };
            // Keeps only the decrease-lock and no-edit rule types, which are the two types
            // UploadStockWithResult checks.
            var ruleTBList = commonGoodsPromotionRuleTB.AsEnumerable().Where(x => lstRule.Contains(x.Field<string>("RuleType"))).ToList();
            if (ruleTBList.Count > 0)
            {
                commonGoodsPromotionRuleTB = ruleTBList.CopyToDataTable();
            }
            else
            {
                // When no rules match, an empty copy with the same columns is used. Later filters,
                // and the rule rows added in memory during upload, then still find their columns.
                commonGoodsPromotionRuleTB = commonGoodsPromotionRuleTB.Clone();
            }

            #endregion

            sb.AppendLine($"[{Utils.DateTimeNowString()}]获取到商品活动规则信息");

            #region 3.更新线上库存

            // The same rule table goes to every call. Rules learned from a platform refusal are
            // added to it, so later SKUs of the same goods in this pass go through the rule checks
            // with those rules.
            foreach (System.Data.DataRow dr in lstUpdate)
            {
                string barcode = ConvertService.ConvertToString(dr["Barcode"]),
                    webGoods_Name = ConvertService.ConvertToString(dr["WebGoods_Name"]),
                    webGoods_No = ConvertService.ConvertToString(dr["WebGoods_No"]),
                    webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]),
                    webBarCodeNum = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                int webQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]),
                    lastSyncQuantity = ConvertService.ConvertToInt(dr["LastSyncQuantity"]),
                    quantity = ConvertService.ConvertToInt(dr["Quantity"]);//最新库存
                bool isFenxiao = ConvertService.ConvertToBool(dr["IsFenxiao"]), isGongxiao = ConvertService.ConvertToBool(dr["IsGongxiao"]);
                string properties = "";
                // The Properties column is optional in the stock query. When present, it replaces
                // the SKU id for distribution and supply items.
                if (dt.Columns.Contains("Properties"))
                {
                    properties = ConvertService.ConvertToString(dr["Properties"]);
                }
                bool isSuccess = UploadStockWithResult(_ksCustomerEx.KSCustomer_ID, barcode,
                                    webGoods_Name, webGoods_No, webGoodsNum,
                                    webBarCodeNum, webQuantity, quantity,
                                    isFenxiao, isGongxiao, properties, dsOuterStock,
                                    commonGoodsPromotionRuleTB, ref isIncrement, lastSyncQuantity);
                // On success, the clamped new quantity is stored as both WebQuantity and
                // LastSyncQuantity; for example, local -3 is uploaded and stored as 0. On failure
                // the old values are kept, so the retry compares as before.
                if (isSuccess)
                {
                    DataRow drData = dtUploadSucceed.NewRow();
                    drData["WebBarcodeNum"] = webBarCodeNum;
                    drData["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    drData["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    drData["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(drData);
                    successNum++;
                }
                else
                {
                    DataRow drFail = dtUploadFail.NewRow();
                    drFail["WebBarcodeNum"] = webBarCodeNum;
                    drFail["WebQuantity"] = webQuantity;
                    drFail["LastSyncQuantity"] = lastSyncQuantity;
                    drFail["Barcode"] = barcode;
                    dtUploadFail.Rows.Add(drFail);
                }
            }
            #endregion

            // Logs this pass's success and failure counts.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(), successNum, (lstUpdate.Count - successNum - dtUploadFail.Rows.Count), dtUploadFail.Rows.Count));
            return dtUploadFail;
        }

        /// <summary>
        /// 自动下架
        /// </summary>
        /// <returns></returns>
        private int ItemDelisting(ref List<DataRow> rows)
        {
            int num = 0;
            string webNum;
            List<string> lstWebNum = new List<string>();
            Dictionary<string, int> dicInfo = new Dictionary<string, int>();
            foreach (var row in rows)
            {
                webNum = ConvertService.ConvertToString(row["WebGoodsNum"]);
                // Per goods, the first positive quantity sticks, and until one appears the value
                // keeps being overwritten. Example: goods A with SKUs at 0, 3, 0 ends at 3, so A
                // stays on sale. Goods B with SKUs at 0 and -1 ends at -1, so B becomes a
                // candidate.
                if (dicInfo.ContainsKey(webNum) && dicInfo[webNum] > 0)
                {
                    continue;
                }
                dicInfo[webNum] = ConvertService.ConvertToInt(row["Quantity"]);
            }

            foreach (var item in dicInfo)
            {
                if (item.Value > 0)
                {
                    continue;
                }
                lstWebNum.Add(item.Key);
            }

            if (lstWebNum.Count > 0)
            {
                DataTable dt = new DataTable();
                dt.Columns.Add("WebGoodsNum");
                dt.Columns.Add("WebBarcodeNum");
                // Sends every changed SKU row of each candidate goods, so the store sees all of
                // them for that goods.
                foreach (var rowss in rows)
                {
                    webNum = ConvertService.ConvertToString(rowss["WebGoodsNum"]);
                    if (lstWebNum.Contains(webNum))
                    {
                        var Newrow = dt.NewRow();
                        Newrow["WebGoodsNum"] = webNum;
                        Newrow["WebBarcodeNum"] = rowss["WebBarcodeNum"];
                        dt.Rows.Add(Newrow);
                    }
                }
                // Only goods returned by GetNoQuantityWebGoodsNum are delisted; its result
                // replaces the candidate list.
                var dtWebNum = _dalKS2_OnlineGoods.GetNoQuantityWebGoodsNum(_ksCustomerEx.KSCustomer_ID, dt);

                lstWebNum.Clear();
                foreach (DataRow drew in dtWebNum.Rows)
                {
                    lstWebNum.Add(ConvertService.ConvertToString(drew["WebGoodsNum"]));
                }
                num = lstWebNum.Count;
            }

            if (num > 0)
            {
                System.Data.DataTable dtWebGoodsNum = new System.Data.DataTable();
                dtWebGoodsNum.Columns.Add("WebGoodsNum");
                lstWebNum.ForEach(x => dtWebGoodsNum.Rows.Add(x));

                //获取commonGoodsPromotionRuleTB
                var commonGoodsPromotionRuleTB = new KS2_StockSync().GetGoodsPromotionRule(_ksCustomerEx.KSCustomer_ID, dtWebGoodsNum);

                //获取用于对比线上库存的比较表ruleTB
                List<string> lstRule = new List<string>() { "下架锁定规则" };
                // Only delist-lock rules matter here. The empty-copy fallback keeps the columns
                // that the per-goods check filters on.
                var ruleTBList = commonGoodsPromotionRuleTB.AsEnumerable().Where(x => lstRule.Contains(x.Field<string>("RuleType"))).ToList();
                if (ruleTBList.Count > 0)
                {
                    commonGoodsPromotionRuleTB = ruleTBList.CopyToDataTable();
                }
                else
                {
                    commonGoodsPromotionRuleTB = commonGoodsPromotionRuleTB.Clone();
                }
                foreach (string wNum in lstWebNum)
                {
                    // Each goods is delisted separately. The result of each call is logged but
                    // does not change num.
                    ItemDelisting(_ksCustomerEx.KSCustomer_ID, wNum, commonGoodsPromotionRuleTB);
                }
            }
            return num;
        }

        /// <summary>
        /// Relists each candidate row whose online quantity is above 0, and returns the barcodes
        /// the platform accepted.
        /// </summary>
        private System.Data.DataTable AutoOnSale(System.Data.DataTable dtAutoOnSale)
        {
            System.Data.DataTable dtAutoOnSaleSucceed = new System.Data.DataTable();
            dtAutoOnSaleSucceed.Columns.Add("Barcode");

            foreach (System.Data.DataRow dr in dtAutoOnSale.Rows)
            {
                string barcode = ConvertService.ConvertToString(dr["Barcode"]),
                        webGoods_Name = ConvertService.ConvertToString(dr["WebGoods_Name"]),
                        webGoods_No = ConvertService.ConvertToString(dr["WebGoods_No"]),
                        webGoodsNum = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                int webQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                if (webQuantity <= 0)
                {
                    continue;
                }
                bool isSucceed = AutoOnSale(_ksCustomerEx.KSCustomer_ID, barcode, webGoods_Name,
                                    webGoods_No, webGoodsNum, webQuantity);
                if (isSucceed)
                {
                    System.Data.DataRow drData = dtAutoOnSaleSucceed.NewRow();
                    drData["Barcode"] = barcode;
                    dtAutoOnSaleSucceed.Rows.Add(drData);
                }
            }
            return dtAutoOnSaleSucceed;
        }

        /// <summary>
        /// Calls the platform relist with the current online quantity. A non-empty error string or
        /// an exception means failure, and the log entry is saved in finally on every path.
        /// </summary>
        private bool AutoOnSale(string ksCustomer_ID, string barcode, string webGoods_Name,
                          string webGoods_No, string webGoodsNum, int webQuantity)
        {
            #region 日志初始化
            KS2_StockLog log = new KS2_StockLog();
            log.Barcode = barcode;
            log.FailMessage = "自动上架成功!";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            log.OnlineQuantity = webQuantity;
            // IsAutoUpdate only labels the log entry as automatic or manual.
            log.SyncType = IsAutoUpdate ? "自动" : "手工";
            log.WebGoods_Name = webGoods_Name;
            log.WebGoods_No = webGoods_No;
            #endregion
            try
            {
                string strErr = string.Empty;
                strErr = _apiClient.ItemListing(webGoodsNum, webQuantity, _ksCustomerEx.SessionKey);
                if (!string.IsNullOrEmpty(strErr))
                {
                    log.IsSuccess = false;
                    log.FailMessage = "自动上架失败，原因：" + strErr;
                    return false;
                }
                return true;
            }
            catch (System.Exception ex)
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

        /// <summary>
        /// 自动下架
        /// </summary>
        /// <param name="ksCustomer_ID">店铺编号</param>
        /// <param name="webGoodsNum">商品编号</param>
        /// <returns></returns>
        private bool ItemDelisting(string ksCustomer_ID, string webGoodsNum, System.Data.DataTable ruletable)
        {
            #region 日志初始化
            KS2_StockLog log = new KS2_StockLog();
            log.Barcode = "";
            log.FailMessage = "自动下架成功!";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            log.OnlineQuantity = 0;
            log.SyncType = IsAutoUpdate ? "自动" : "手工";
            log.WebGoods_Name = "";
            log.WebGoods_No = webGoodsNum;
            #endregion
            try
            {
                string strErr = string.Empty;
                // A null or empty rule table means there is no lock, so the platform call goes
                // ahead.
                if (ruletable != null && ruletable.Rows.Count > 0)
                {
                    var ruleRows = ruletable.AsEnumerable().Where(x => x.Field<string>("WebGoodsNum") == webGoodsNum).ToList();
                    if (ruleRows.Count() > 0)
                    {
                        log.IsSuccess = false;
                        log.FailMessage = "自动下架失败，原因：商品已生效营销活动更新规则，暂不自动下架；";
                        ruleRows.ForEach(x => log.FailMessage += "开始时间：" + ConvertService.ConvertToString(x["StartTime"]) + "结束时间：" + ConvertService.ConvertToString(x["EndTime"]) + "描叙信息：" + ConvertService.ConvertToString(x["RuleMessage"]) + "、");
                        return false;
                    }
                }

                // A non-empty error string from the delist call marks failure. An exception is
                // also caught and logged as failure.
                strErr = _apiClient.ItemDelisting(webGoodsNum, 0, _ksCustomerEx.SessionKey);
                if (!string.IsNullOrEmpty(strErr))
                {
                    log.IsSuccess = false;
                    log.FailMessage = "自动下架失败，原因：" + strErr;
                    return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                log.IsSuccess = false;
                log.FailMessage = "自动下架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
        }

        /// <summary>
        /// 更新线上库存
        /// </summary>
        /// <param name="ksCustomer_ID">店铺编号</param>
        /// <param name="barcode">条形码</param>
        /// <param name="webGoods_Name">商家编码</param>
        /// <param name="webGoods_No">线上商品编号</param>
        /// <param name="webBarCodeNum">线上条形码编号</param>
        /// <param name="webQuantity">线上数量</param>
        /// <param name="quantity">金氏数量</param>
        private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name,
                          string webGoods_No, string webGoodsNum, string webBarCodeNum,
                          int webQuantity, int quantity, bool isFenxiao, bool isGongxiao)
        {
            #region 日志初始化
            KS2_StockLog log = new KS2_StockLog();
            log.Barcode = barcode;
            log.FailMessage = isFenxiao ? "同步分销库存成功!" : "成功";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            log.OnlineQuantity = webQuantity;
            log.SyncType = IsAutoUpdate ? "自动" : "手工";
            log.UpdateQuantity = quantity;
            log.WebGoods_Name = webGoods_Name;
            log.WebGoods_No = webGoods_No;
            #endregion

            try
            {
                // The log already holds the unclamped quantity in UpdateQuantity. Only the value
                // sent to the platform is clamped.
                if (quantity < 0)
                {
                    quantity = 0;
                }
                string strErr = string.Empty;
                if (isFenxiao || isGongxiao)
                {
                    strErr = _apiClient.UpdateFXSkuStock(webGoodsNum, webBarCodeNum, quantity, _ksCustomerEx.SessionKey);
                }
                else
                {
                    strErr = _apiClient.UpdateSkuStock(webGoodsNum, webBarCodeNum, quantity, _ksCustomerEx.SessionKey);
                }
                if (!string.IsNullOrEmpty(strErr))
                {
                    log.IsSuccess = false;
                    log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：") + strErr;
                    return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                log.IsSuccess = false;
                log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：") + ex.ToString();
                return false;
            }
            finally
            {
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
        }

        /// <summary>
        /// 更新线上库存
        /// </summary>
        /// <param name="ksCustomer_ID">店铺编号</param>
        /// <param name="barcode">条形码</param>
        /// <param name="webGoods_Name">宝贝名称</param>
        /// <param name="webGoods_No">宝贝编号</param>
        /// <param name="webGoodsNum">宝贝数字编号</param>
        /// <param name="webBarCodeNum">条形码数字编号</param>
        /// <param name="webQuantity">网站数量</param>
        /// <param name="quantity">数量</param>
        /// <param name="isFenxiao">是否分销商品</param>
        /// <param name="properties">自动匹配属性</param>
        /// <param name="dsPlugin_OuterStock">库存分布数据</param>
        /// <returns></returns>
        private bool UploadStockWithResult(string ksCustomer_ID, string barcode, string webGoods_Name,
                          string webGoods_No, string webGoodsNum, string webBarCodeNum,
                          int webQuantity, int quantity, bool isFenxiao, bool isGongxiao, string properties,
                          DataSet dsPlugin_OuterStock, System.Data.DataTable ruletable, ref int isIncrement, int lastSyncQuantitys)
        {
            // Local to each call and null at its start, so the first lookup below always fetches
            // live quantities. A later lookup in the same call can reuse the dictionary fetched by
            // the lock check.
            IDictionary<string, int> dictQuoncity = null;

            #region 日志初始化
            KS2_StockLog log = new KS2_StockLog();
            log.Barcode = barcode;
            log.FailMessage = isFenxiao ? "同步分销库存成功!" : "成功";
            log.IsSuccess = true;
            log.KSCustomer_ID = ksCustomer_ID;
            log.LastUpdateTime = DateTime.Now;
            log.OnlineQuantity = webQuantity;
            log.SyncType = IsAutoUpdate ? "自动" : "手工";
            log.UpdateQuantity = quantity;
            log.WebGoods_Name = webGoods_Name;
            log.WebGoods_No = webGoods_No;
            string stockDis = "";
            if (dsPlugin_OuterStock != null && dsPlugin_OuterStock.Tables.Count > 0)
            {
                // Single quotes are doubled for the DataTable filter expression, so a barcode such
                // as A'1 is matched literally.
                var arrr = dsPlugin_OuterStock.Tables[0].Select("BarCode='" + (log.Barcode ?? "").Replace("'", "''") + "'");
                if (arrr.Length > 0)
                {
                    stockDis += "该条码当前库存分布如下：";
                    foreach (DataRow drStock in arrr)
                    {
                        // StockType 1 is labelled as shop; any other value is labelled as
                        // warehouse.
                        stockDis += ConvertService.ConvertToString(drStock["StockID"]) + (ConvertService.ConvertToString(drStock["StockType"]) == "1" ? "(店铺)=" : "(仓库)=") + ConvertService.ConvertToString(drStock["Quantity"]) + ";";
                    }
                }
            }
            #endregion

            try
            {
                // The clamp happens after UpdateQuantity in the log captured the raw value. Only
                // the value sent to the platform becomes 0.
                if (quantity < 0)
                {
                    quantity = 0;
                }

                Torvoza.Core.ResultString resultStr = new Torvoza.Core.ResultString();
                bool isIncrementType = false;

                #region 规则判断
                if (ruletable != null && ruletable.Rows.Count > 0)
                {
                    var webGoodsRules = ruletable.AsEnumerable().Where(x => x.Field<string>("WebGoodsNum") == webGoodsNum).ToList();
                    var listRuleUnLock = webGoodsRules.Where(x => x.Field<string>("RuleType") == "库存减少锁定规则").ToList();
                    var listRuleNoEdit = webGoodsRules.Where(x => x.Field<string>("RuleType") == "库存禁止修改规则").ToList();
                    // A no-edit rule blocks the update only when the goods has no decrease-lock
                    // rule. When both are present, the decrease-lock check below decides.
                    if (listRuleNoEdit.Count() > 0 && listRuleUnLock.Count() == 0)
                    {
                        log.IsSuccess = false;
                        log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：") + "检查到商品已生效营销活动更新规则[库存禁止修改规则]，暂不更新库存；";
                        listRuleNoEdit.ForEach(x => log.FailMessage += "开始时间：" + ConvertService.ConvertToString(x["StartTime"]) + "结束时间：" + ConvertService.ConvertToString(x["EndTime"]) + "描叙信息：" + ConvertService.ConvertToString(x["RuleMessage"]) + "、");
                        return false;
                    }
                    #region 触发锁定库存策略
                    if (listRuleUnLock.Count() > 0)
                    {
                        int oldQuantity = 0;
                        // Compares against the platform's live quantity for this SKU. If the SKU
                        // is missing from the fetched result, the update is refused.
                        if (dictQuoncity == null || !dictQuoncity.TryGetValue(webBarCodeNum, out oldQuantity))
                        {
                            dictQuoncity = isFenxiao ? _goodsTaobao.GetOnlineFenxiaoQuantity(webGoodsNum) : _goodsTaobao.GetOnlineQuantity(webGoodsNum);
                            if (!dictQuoncity.TryGetValue(webBarCodeNum, out oldQuantity))
                            {
                                log.IsSuccess = false;
                                log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：") + "库存减少锁定，尝试重新获取线上库存失败；";
                                return false;
                            }
                        }
                        // Decreases are refused, while increases and equal values go on. Example:
                        // online 20 with local 15 is refused, but local 25 continues.
                        if (oldQuantity > quantity)
                        {
                            log.IsSuccess = false;
                            log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：") + "检查到商品已生效营销活动更新规则[库存减少锁定规则]，暂不更新库存；";
                            listRuleUnLock.ForEach(x => log.FailMessage += "开始时间：" + ConvertService.ConvertToString(x["StartTime"]) + "结束时间：" + ConvertService.ConvertToString(x["EndTime"]) + "描叙信息：" + ConvertService.ConvertToString(x["RuleMessage"]) + "、");
                            return false;
                        }
                    }
                    #endregion
                    // Any cached rule for the goods switches the SKU to delta mode, which Upload's
                    // isIncrement must allow. With isIncrement 0 the SKU fails here.
                    if (webGoodsRules.Count() > 0)
                    {
                        isIncrementType = true;
                        if (isIncrement == 0)
                        {
                            log.IsSuccess = false;
                            log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：") + "暂不允许增量库存同步，跳过，暂不更新库存；";
                            return false;
                        }
                    }
                }
                #endregion

                // Distribution and supply items always send the full quantity, even when rules
                // exist, and they never set isIncrement to 2.
                if (isFenxiao || isGongxiao)
                {
                    if (!string.IsNullOrWhiteSpace(properties))
                    {
                        // A non-blank Properties value replaces the SKU id here. That same value
                        // is then used in the exception-goods and rule records below.
                        webBarCodeNum = properties;
                    }
                    resultStr = _apiClient.UpdateFXSkuStockWithResult(webGoodsNum, webBarCodeNum, quantity, _ksCustomerEx.SessionKey);
                }
                else
                {
                    if (isIncrementType)
                    {
                        int oldQuantity = 0;
                        if (dictQuoncity == null || !dictQuoncity.TryGetValue(webBarCodeNum, out oldQuantity))
                        {
                            dictQuoncity = isFenxiao ? _goodsTaobao.GetOnlineFenxiaoQuantity(webGoodsNum) : _goodsTaobao.GetOnlineQuantity(webGoodsNum);
                            if (!dictQuoncity.TryGetValue(webBarCodeNum, out oldQuantity))
                            {
                                log.IsSuccess = false;
                                log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：") + "增量同步，尝试重新获取线上库存失败；";
                                return false;
                            }
                        }
                        // Delta mode sends the difference with type 2; for example, online 10 with
                        // local 7 sends -3. isIncrement becomes 2 before the response is checked.
                        resultStr = _apiClient.UpdateSkuStockByTypeWithResult(webGoodsNum, webBarCodeNum, quantity - oldQuantity, 2, _ksCustomerEx.SessionKey);
                        isIncrement = 2;
                    }
                    else
                    {
                        resultStr = _apiClient.UpdateSkuStockWithResult(webGoodsNum, webBarCodeNum, quantity, _ksCustomerEx.SessionKey);
                    }
                }
                // A positive Code is a call-level failure with no response body to parse.
                if (resultStr.Code > 0)
                {
                    log.IsSuccess = false;
                    log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：") + resultStr.Message;
                    return false;
                }

                if (isFenxiao || isGongxiao)
                {
                    // The body is parsed as a platform XML response, and IsError together with the
                    // sub-error fields decides the outcome.
                    FenxiaoProductSkuUpdateResponse fxResponse = new Top.Api.Parser.TopXmlParser<FenxiaoProductSkuUpdateResponse>().Parse(resultStr.Result);
                    if (fxResponse.IsError)
                    {
                        // The returned code is trimmed and both sides are lower-cased, so case
                        // differences in the code do not matter.
                        if (fxResponse.SubErrCode.Trim().ToLower() == "isv.item-is-delete:invalid-numIid-or-iid".ToLower() //宝贝已经被删除，不能进行更新：无效的宝贝id或宝贝id不属于这个店铺
                            || fxResponse.SubErrCode.Trim().ToLower() == "isv.item-not-exist:invalid-numIid-or-iid".ToLower() //宝贝不存在：无效的宝贝id或宝贝id不属于这个店铺
                             || fxResponse.SubErrCode.Trim().ToLower() == "isv.item-is-delete:invalid-numIid-or-iid-tmall".ToLower()//宝贝已经被删除，不能进行更新：无效的宝贝id或宝贝id不属于这个店铺
                                || fxResponse.SubErrCode.Trim().ToLower() == "isv.item-not-exist:invalid-numIid-or-iid-tmall".ToLower()
                                || fxResponse.SubErrCode.Trim().ToLower() == "isv.item-service-error:ITEM_NOT_FOUND-tmall".ToLower()//宝贝不存在：无效的宝贝id或宝贝id不属于这个店铺
                            )
                        {
                            // Deleted or missing items are recorded as exception goods and return
                            // true. The caller then stores the new quantity and does not retry
                            // them, while the log still marks a failure.
                            new KS2_StockSync().SaveExceptionGoodsNum(ksCustomer_ID, webGoodsNum, 1, webBarCodeNum);
                            log.IsSuccess = false;
                            log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：ErrMsg:") + fxResponse.ErrMsg + "；SubErrMsg：" + fxResponse.SubErrMsg + "；SubErrCode：" + fxResponse.SubErrCode;
                            return true;
                        }
                        else if (lstRuleErrorCode.Contains(fxResponse.SubErrCode.Trim(), StringComparer.OrdinalIgnoreCase) || (fxResponse.SubErrCode.Contains("_rule_") && fxResponse.SubErrCode.Contains("_lock") && fxResponse.SubErrMsg.Contains("活动")))
                        {
                            // Fetches the live rules. If this call fails, only a separate log line
                            // is written, and the SKU falls through to the generic failure below.
                            resultStr = _apiClient.GetGoodPromotionRule(webGoodsNum, _ksCustomerEx.SessionKey);
                            if (resultStr.Code > 0)
                            {
                                CommonExtend.Log.SaveLog("线上库存同步", "获取商品已生效营销活动更新规则失败，原因：" + resultStr.Message);
                            }
                            else
                            {
                                ItemPromotionRuleGetResponse itemPromotionRuleGetResponse = new Top.Api.Parser.TopXmlParser<ItemPromotionRuleGetResponse>().Parse(resultStr.Result);

                                // Without effective rules, the SKU also falls through to the
                                // generic failure.
                                if (itemPromotionRuleGetResponse.Effec)
                                {
                                    #region 更新到日志中
                                    // Clone copies only the cached schema, so each refusal builds
                                    // its own empty log table.
                                    System.Data.DataTable dtPromotionRuleLogTB = _dataCache.GetValue("KS2_GoodsPromotionRuleLog")?.Clone();
                                    if (dtPromotionRuleLogTB == null)
                                    {
                                        dtPromotionRuleLogTB = new KS2_StockSync().CreatePromotionRuleTB();
                                        _dataCache.Add("KS2_GoodsPromotionRuleLog", dtPromotionRuleLogTB.Clone());
                                    }

                                    if (itemPromotionRuleGetResponse != null && itemPromotionRuleGetResponse.Rules.Count > 0)
                                    {
                                        foreach (var rule in itemPromotionRuleGetResponse.Rules)
                                        {
                                            DataRow row = dtPromotionRuleLogTB.NewRow();
                                            row["KSCustomer_ID"] = ksCustomer_ID;
                                            row["Barcode"] = barcode;
                                            row["WebGoods_No"] = webGoods_No;
                                            row["WebGoods_Name"] = webGoods_Name;
                                            row["WebGoodsNum"] = webGoodsNum;
                                            row["WebBarcodeNum"] = webBarCodeNum;
                                            row["LastUpdateTime"] = DateTime.Now;
                                            row["IsEffec"] = 1;
                                            row["RuleName"] = rule.Name;
                                            row["RuleType"] = rule.Type;
                                            row["StartTime"] = rule.StartTime;
                                            row["EndTime"] = rule.EndTime;
                                            row["RuleMessage"] = rule.Message;
                                            row["SyncType"] = IsAutoUpdate ? "自动同步" : "手工同步";
                                            dtPromotionRuleLogTB.Rows.Add(row);

                                            #region 保存到内存中
                                            // Adding the rules to the shared ruletable means later
                                            // SKUs of this goods in the same pass are handled by
                                            // the rule checks above, including the lock checks and
                                            // delta mode.
                                            DataRow drr = ruletable.NewRow();
                                            drr["KSCustomer_ID"] = ksCustomer_ID;
                                            drr["WebGoodsNum"] = webGoodsNum;
                                            drr["IsEffec"] = 1;
                                            drr["RuleName"] = rule.Name;
                                            drr["RuleType"] = rule.Type;
                                            drr["StartTime"] = rule.StartTime;
                                            drr["EndTime"] = rule.EndTime;
                                            drr["RuleMessage"] = rule.Message;
                                            drr["LastUpdateTime"] = row["LastUpdateTime"];
                                            ruletable.Rows.Add(drr);
                                            #endregion
                                        }
                                    }
                                    if (dtPromotionRuleLogTB.Rows.Count > 0)
                                    {
                                        // Rule rows are saved through
                                        // SaveGoodsPromotionRuleLogAsync only when at least one
                                        // row was built.
                                        new KS2_StockSync().SaveGoodsPromotionRuleLogAsync(dtPromotionRuleLogTB);
                                    }
                                    #endregion

                                    log.IsSuccess = false;
                                    log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：") + "商品已生效营销活动更新规则，暂不更新库存；";
                                    foreach (ItemPromotionRuleGetResponse.ItemPromotionRuleDomain rule in itemPromotionRuleGetResponse.Rules)
                                    {
                                        log.FailMessage += rule.Message + "、";
                                    }
                                    log.FailMessage += "；ErrMsg: " + fxResponse.ErrMsg + "；SubErrMsg：" + fxResponse.SubErrMsg + "；SubErrCode：" + fxResponse.SubErrCode;
                                    // Returns false, so the SKU stays in the failed table for
                                    // Upload's retries.
                                    return false;
                                }
                            }
                        }
                        // Any other error is a plain failure, recording ErrMsg, SubErrMsg and
                        // SubErrCode.
                        log.IsSuccess = false;
                        log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：ErrMsg:") + fxResponse.ErrMsg + "；SubErrMsg：" + fxResponse.SubErrMsg + "；SubErrCode：" + fxResponse.SubErrCode;
                        return false;
                    }
                    return true;
                }
                else
                {
                    // Non-distribution items parse the response as an item-quantity update. The
                    // error handling below matches the distribution branch above.
                    ItemQuantityUpdateResponse response = new Top.Api.Parser.TopXmlParser<ItemQuantityUpdateResponse>().Parse(resultStr.Result);
                    if (response.IsError)
                    {
                        if (response.SubErrCode.Trim().ToLower() == "isv.item-is-delete:invalid-numIid-or-iid".ToLower() //宝贝已经被删除，不能进行更新：无效的宝贝id或宝贝id不属于这个店铺
                            || response.SubErrCode.Trim().ToLower() == "isv.item-not-exist:invalid-numIid-or-iid".ToLower() //宝贝不存在：无效的宝贝id或宝贝id不属于这个店铺
                             || response.SubErrCode.Trim().ToLower() == "isv.item-is-delete:invalid-numIid-or-iid-tmall".ToLower()//宝贝已经被删除，不能进行更新：无效的宝贝id或宝贝id不属于这个店铺
                                || response.SubErrCode.Trim().ToLower() == "isv.item-not-exist:invalid-numIid-or-iid-tmall".ToLower()
                                || response.SubErrCode.Trim().ToLower() == "isv.item-service-error:ITEM_NOT_FOUND-tmall".ToLower()//宝贝不存在：无效的宝贝id或宝贝id不属于这个店铺
                            )
                        {
                            // Same exception-goods handling as above: the item counts as synced,
                            // so it is not retried.
                            new KS2_StockSync().SaveExceptionGoodsNum(ksCustomer_ID, webGoodsNum, 1, webBarCodeNum);
                            log.IsSuccess = false;
                            log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：ErrMsg:") + response.ErrMsg + "；SubErrMsg：" + response.SubErrMsg + "；SubErrCode：" + response.SubErrCode;
                            return true;
                        }
                        else if (lstRuleErrorCode.Contains(response.SubErrCode.Trim(), StringComparer.OrdinalIgnoreCase) || (response.SubErrCode.Contains("_rule_") && response.SubErrCode.Contains("_lock") && response.SubErrMsg.Contains("活动")))
                        {
                            // Same rule lookup as in the distribution branch. A failed lookup, or
                            // no effective rules, leads to the generic failure.
                            resultStr = _apiClient.GetGoodPromotionRule(webGoodsNum, _ksCustomerEx.SessionKey);
                            if (resultStr.Code > 0)
                            {
                                CommonExtend.Log.SaveLog("线上库存同步", "获取商品已生效营销活动更新规则失败，原因：" + resultStr.Message);
                            }
                            else
                            {
                                ItemPromotionRuleGetResponse itemPromotionRuleGetResponse = new Top.Api.Parser.TopXmlParser<ItemPromotionRuleGetResponse>().Parse(resultStr.Result);
                                if (itemPromotionRuleGetResponse.Effec)
                                {
                                    #region 更新到日志中
                                    var dtPromotionRuleLogTB = _dataCache.GetValue("KS2_GoodsPromotionRuleLog")?.Clone();
                                    if (dtPromotionRuleLogTB == null)
                                    {
                                        dtPromotionRuleLogTB = new KS2_StockSync().CreatePromotionRuleTB();
                                        _dataCache.Add("KS2_GoodsPromotionRuleLog", dtPromotionRuleLogTB.Clone());
                                    }

                                    if (itemPromotionRuleGetResponse != null && itemPromotionRuleGetResponse.Rules.Count > 0)
                                    {
                                        foreach (var rule in itemPromotionRuleGetResponse.Rules)
                                        {
                                            DataRow row = dtPromotionRuleLogTB.NewRow();
                                            row["KSCustomer_ID"] = ksCustomer_ID;
                                            row["Barcode"] = barcode;
                                            row["WebGoods_No"] = webGoods_No;
                                            row["WebGoods_Name"] = webGoods_Name;
                                            row["WebGoodsNum"] = webGoodsNum;
                                            row["WebBarcodeNum"] = webBarCodeNum;
                                            row["LastUpdateTime"] = DateTime.Now;
                                            row["IsEffec"] = 1;
                                            row["RuleName"] = rule.Name;
                                            row["RuleType"] = rule.Type;
                                            row["StartTime"] = rule.StartTime;
                                            row["EndTime"] = rule.EndTime;
                                            row["RuleMessage"] = rule.Message;
                                            row["SyncType"] = IsAutoUpdate ? "自动同步" : "手工同步";
                                            dtPromotionRuleLogTB.Rows.Add(row);

                                            #region 保存到内存中
                                            // The shared ruletable gains these rules here as well,
                                            // for later SKUs of the same goods in this pass.
                                            DataRow drr = ruletable.NewRow();
                                            drr["KSCustomer_ID"] = ksCustomer_ID;
                                            drr["WebGoodsNum"] = webGoodsNum;
                                            drr["IsEffec"] = 1;
                                            drr["RuleName"] = rule.Name;
                                            drr["RuleType"] = rule.Type;
                                            drr["StartTime"] = rule.StartTime;
                                            drr["EndTime"] = rule.EndTime;
                                            drr["RuleMessage"] = rule.Message;
                                            drr["LastUpdateTime"] = row["LastUpdateTime"];
                                            ruletable.Rows.Add(drr);
                                            #endregion
                                        }
                                    }
                                    if (dtPromotionRuleLogTB.Rows.Count > 0)
                                    {
                                        new KS2_StockSync().SaveGoodsPromotionRuleLogAsync(dtPromotionRuleLogTB);
                                    }
                                    #endregion

                                    log.IsSuccess = false;
                                    log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：") + "商品已生效营销活动更新规则，暂不更新库存；";
                                    foreach (ItemPromotionRuleGetResponse.ItemPromotionRuleDomain rule in itemPromotionRuleGetResponse.Rules)
                                    {
                                        log.FailMessage += rule.Message + "、";
                                    }
                                    log.FailMessage += "；ErrMsg: " + response.ErrMsg + "；SubErrMsg：" + response.SubErrMsg + "；SubErrCode：" + response.SubErrCode;
                                    return false;
                                }
                            }
                        }
                        log.IsSuccess = false;
                        log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：ErrMsg:") + response.ErrMsg + "；SubErrMsg：" + response.SubErrMsg + "；SubErrCode：" + response.SubErrCode;
                        return false;
                    }
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception counts as a failure, so the SKU is retried. This includes
                // exceptions from parsing or from the live-quantity fetch.
                log.IsSuccess = false;
                log.FailMessage = (isFenxiao ? "同步分销库存失败，原因：" : "失败，原因：") + ex.ToString();
                return false;
            }
            finally
            {
                // The stock distribution text is appended on every path, after FailMessage has its
                // final value.
                log.FailMessage += stockDis;
                _dalKS2_StockLog.SaveStockLogAsync(log);
            }
        }
        #endregion
    }
}
