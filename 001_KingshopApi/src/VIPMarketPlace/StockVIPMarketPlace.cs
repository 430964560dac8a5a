/*
 * Pushes locally computed stock levels for one shop to the marketplace platform and keeps the
 * local online-goods records in step. Upload drives the run through UploadStock, which first
 * triggers a related-order download and computes stock. UploadStock then keeps the SKUs whose
 * quantity differs from the last known platform value, takes zero-stock styles off shelf through
 * ItemDelisting, and sends each remaining quantity through UploadStockWithResult. Successful SKUs
 * collect in a shared table, which Upload writes back and uses to choose the goods AutoOnSale puts
 * on shelf. Every shelf and stock call writes a KS2_StockLog entry, and the whole run is logged as
 * one text block.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingshop.Api.VIPMarketPlace
{
    /// <summary>
    /// 唯品会MP线上库存
    /// </summary>
    public class StockVIPMarketPlace : Stock, IStock
    {
        /// <summary>
        /// 订单
        /// </summary>
        private readonly ApiClient _apiClient;

        /// <summary>
        /// 构造函数
        /// </summary>
        public StockVIPMarketPlace(KSCustomerEx ksCustomerEx) : base(ksCustomerEx)
        {
            // The base class receives the shop record, and this class builds an API client from
            // the same record for all shelf and stock calls.
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 提供商品线上库存同步的功能接口
        /// </summary>
        /// <param name="dtBarcode">因计算库存需要，调用接口前的订单下载的时候的条形码参数</param>
        /// <returns></returns>
        public ApiResult Upload(DataTable dtBarcode)
        {
            // uploadSucceed gathers one row per successful SKU across the first pass and every
            // retry. Its columns are the ones UpdateWebQuantity reads.
            ApiResult result = new ApiResult();
            DataTable uploadSucceed = new DataTable();
            uploadSucceed.Columns.Add("WebBarcodeNum");
            uploadSucceed.Columns.Add("WebQuantity");
            uploadSucceed.Columns.Add("LastSyncQuantity");
            uploadSucceed.Columns.Add("Barcode");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步店铺[{1}]唯品会MarketPlace平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                // Up to three retries follow the first pass while SKUs remain unprocessed. Before
                // each retry, the leftover rows are written through UpdateWebQuantity and then
                // passed back in as the barcode input.
                DataTable unProcessedDatatable = UploadStock(ref uploadSucceed, ref sb, dtBarcode);
                int count = 3;
                while (unProcessedDatatable.Rows.Count > 0 && count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]再次执行{1}个SKU的同步", Utils.DateTimeNowString(), unProcessedDatatable.Rows.Count.ToString()));
                    int rows = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, unProcessedDatatable);
                    unProcessedDatatable = UploadStock(ref uploadSucceed, ref sb, unProcessedDatatable);
                    sb.AppendLine(string.Format("[{0}]再次执行同步后还剩余{1}个SKU未处理", Utils.DateTimeNowString(), unProcessedDatatable.Rows.Count.ToString()));
                    count--;
                }
                // Anything still unprocessed after the retries is only logged, as a
                // comma-separated barcode list with a trailing comma, e.g. A1,B2,.
                if (unProcessedDatatable.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow row in unProcessedDatatable.Rows)
                    {
                        sb.Append(row["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }
                // Successful SKUs are written back so that the stored platform and last-synced
                // quantities match what was just sent.
                if (uploadSucceed.Rows.Count > 0)
                {
                    int rows = _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, uploadSucceed);
                }
                // 自动上架
                if (uploadSucceed.Rows.Count > 0)
                {
                    sb.AppendLine(string.Format("[{0}]判断是否需要自动上架", Utils.DateTimeNowString()));
                    DataSet dsScaleOpt = _dalKS2_StockSync.GetStockScaleOptions(_ksCustomerEx.KSCustomer_ID);
                    // Auto-listing runs only when the stock-scale options exist and the AutoOnSale
                    // flag in the second table is true. An empty second table skips auto-listing.
                    if (dsScaleOpt.Tables[0].Rows.Count > 0 && dsScaleOpt.Tables[1].Rows.Count > 0 && ConvertService.ConvertToBool(dsScaleOpt.Tables[1].Rows[0]["AutoOnSale"]))
                    {
                        // GetWebGoodsNumInStock picks goods to list from the succeeded SKUs. Only
                        // the barcodes that AutoOnSale reports as listed are passed on to
                        // UpdateGoodsStatus.
                        DataTable dtAutoOnSale = _dalKS2_OnlineGoods.GetWebGoodsNumInStock(_ksCustomerEx.KSCustomer_ID, uploadSucceed);
                        sb.AppendLine(string.Format("[{0}]计算出{1}个需要上架的商品", Utils.DateTimeNowString(), dtAutoOnSale.Rows.Count.ToString()));
                        if (dtAutoOnSale.Rows.Count > 0)
                        {
                            DataTable autoSalseDt = AutoOnSale(dtAutoOnSale);
                            sb.AppendLine(string.Format("[{0}]上架成功{1}个", Utils.DateTimeNowString(), autoSalseDt.Rows.Count.ToString()));
                            int row = _dalKS2_OnlineGoods.UpdateGoodsStatus(_ksCustomerEx.KSCustomer_ID, autoSalseDt);
                        }
                    }
                    else
                    {
                        sb.AppendLine(string.Format("[{0}]不需要自动上架", Utils.DateTimeNowString()));
                    }
                }
                //保存最后一次库存同步时间
                new KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_LastUploadStockTime, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // Reaching this point means no earlier step threw, so the saved sync time and Code
                // 1 together mark a completed run. Any exception skips both and returns Code -1.
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                // The end marker and the full log are saved in finally, so a failed run is still
                // recorded with its message and stack trace.
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                Log.SaveLog("线上库存同步", sb.ToString());
            }
            return result;
        }

        /// <summary>
        /// 更新库存信息
        /// 备注：该方法使用了dal:KS2_StockLog
        /// </summary>
        /// <returns>未处理返回没有成功的数据，全部处理返回Empty。便于继续处理</returns>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            // 处理返回没有成功的数据，全部处理返回Empty。便于继续处理
            DataTable unProcessedDatatable = new DataTable();
            // Upload's retry loop feeds the table returned here back into UploadStock, so it
            // carries the Barcode column that input needs.
            unProcessedDatatable.Columns.Add("WebBarcodeNum");
            unProcessedDatatable.Columns.Add("WebQuantity");
            unProcessedDatatable.Columns.Add("Barcode");

            #region 同步库存前调用下载订单接口：DownloadRelatedOrder，有可能提高订单的下载频率
            // Orders related to these barcodes are downloaded first so the computed stock takes
            // them into account. A negative Code throws, which aborts the whole Upload run with
            // Code -1.
            Tool tool = new Tool();
            ApiResult rs = tool.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (rs.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + rs.Msg);
            }
            #endregion

            // GetKSStock returns one row per SKU, holding the local Quantity and the platform-side
            // values used for the comparison below.
            DataTable dtGoodsStock = _dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dtBarcode);
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dtGoodsStock.Rows.Count.ToString()));
            // 同步库存比较方式（0-平台库存；1-平台SKU锁定库存）
            int uploadMode = ConvertService.ConvertToInt(new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, uploadMode));

            List<DataRow> rows = new List<DataRow>();
            foreach (DataRow row in dtGoodsStock.Rows)
            {
                // In mode 0 local stock is compared with LastSyncQuantity, in mode 1 with
                // WebQuantity, and any other value behaves like 0. Negative local stock counts as
                // 0: Quantity -3 against 0 is skipped, while Quantity 7 against 5 is queued.
                int kingStockQuantity = ConvertService.ConvertToInt(row["Quantity"]);
                int wabStockQuantity = ConvertService.ConvertToInt(row["LastSyncQuantity"]);
                if (uploadMode == 1)
                {
                    wabStockQuantity = ConvertService.ConvertToInt(row["WebQuantity"]);
                }
                if (kingStockQuantity < 0)
                {
                    kingStockQuantity = 0;
                }
                if (kingStockQuantity == wabStockQuantity)
                {
                    continue;
                }
                rows.Add(row);
            }
            //商品下架
            int delistCount = ItemDelisting(ref rows);
            // ItemDelisting may take whole styles off shelf, but it leaves the rows list
            // unchanged, so those SKUs still go through the stock upload below.
            if (delistCount > 0)
            {
                sb.AppendLine(string.Format("[{0}]自动下架{1}件宝贝：宝贝的数量为0，自动下架", Utils.DateTimeNowString(), delistCount.ToString()));
            }
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), rows.Count.ToString()));
            int count = 0;
            int successRowsCount = 0;
            foreach (DataRow row in rows)
            {
                string barcode = ConvertService.ConvertToString(row["Barcode"]);
                string webGoodsName = ConvertService.ConvertToString(row["WebGoods_Name"]);
                string webGoodsNo = ConvertService.ConvertToString(row["WebGoods_No"]);
                string webGoodsNum = ConvertService.ConvertToString(row["WebGoodsNum"]);
                string webBarCodeNum = ConvertService.ConvertToString(row["WebBarcodeNum"]);
                int webQuantity = ConvertService.ConvertToInt(row["WebQuantity"]);
                int quantity = ConvertService.ConvertToInt(row["Quantity"]);
                bool isFenxiao = ConvertService.ConvertToBool(row["IsFenxiao"]);
                bool isGongxiao = ConvertService.ConvertToBool(row["IsGongxiao"]);
                string properties = "";
                // Properties is optional in the stock table, so it is read only when the column
                // exists and is otherwise passed as empty.
                if (dtGoodsStock.Columns.Contains("Properties"))
                {
                    properties = ConvertService.ConvertToString(row["Properties"]);
                }
                //上传
                bool result = UploadStockWithResult(_ksCustomerEx.KSCustomer_ID, barcode, webGoodsName, webGoodsNo, webGoodsNum, webBarCodeNum, webQuantity, quantity, isFenxiao, isGongxiao, properties);
                // On success both WebQuantity and LastSyncQuantity are recorded as the clamped
                // quantity, so in mode 0 the next run sees the SKU as in sync and skips it.
                if (result)
                {
                    DataRow r = dtUploadSucceed.NewRow();
                    r["WebBarcodeNum"] = webBarCodeNum;
                    r["WebQuantity"] = quantity < 0 ? 0 : quantity;
                    r["LastSyncQuantity"] = quantity < 0 ? 0 : quantity;
                    r["Barcode"] = barcode;
                    dtUploadSucceed.Rows.Add(r);
                    successRowsCount++;
                }
            }
            // The failure count is queued rows minus successes minus rows left for retry. For
            // example, 10 queued, 7 succeeded and 0 unprocessed gives 3 failed.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个，待重新更新{3}个", Utils.DateTimeNowString(), successRowsCount.ToString(), (rows.Count - successRowsCount - unProcessedDatatable.Rows.Count).ToString(), unProcessedDatatable.Rows.Count.ToString()));
            return unProcessedDatatable;
        }

        /// <summary>
        /// 进行商品下架处理
        /// </summary>
        /// <param name="rows">待下架数据</param>
        private int ItemDelisting(ref List<DataRow> rows)
        {
            // Delisting works per style number, not per SKU: a style is a candidate only when none
            // of its queued rows has a positive Quantity.
            int delist = 0;
            string webGoodsNum;
            List<string> webGoodsNumList = new List<string>();
            Dictionary<string, int> goodsDictionary = new Dictionary<string, int>();
            foreach (DataRow row in rows)
            {
                webGoodsNum = ConvertService.ConvertToString(row["WebGoodsNum"]);//唯品会线上商品款号
                // A positive value is never overwritten, so the stored value ends positive if any
                // row of the style is positive. Quantities 0, 5, 0 leave 5 and the style stays on
                // shelf, while 0, -2 leaves -2 and makes it a candidate.
                if (goodsDictionary.ContainsKey(webGoodsNum) && goodsDictionary[webGoodsNum] > 0) continue;
                goodsDictionary[webGoodsNum] = ConvertService.ConvertToInt(row["Quantity"]);
            }
            foreach (KeyValuePair<string, int> item in goodsDictionary)
            {
                if (item.Value <= 0)
                {
                    webGoodsNumList.Add(item.Key);
                }
            }
            if (webGoodsNumList.Count > 0)
            {
                // dtTemp lists every queued SKU of each candidate style, so the DAL can check them
                // against the stored online data.
                DataTable dtTemp = new DataTable();
                dtTemp.Columns.Add("WebGoodsNum");
                dtTemp.Columns.Add("WebBarcodeNum");
                DataRow drTemp;
                foreach (DataRow row in rows)
                {
                    webGoodsNum = ConvertService.ConvertToString(row["WebGoodsNum"]);
                    if (webGoodsNumList.Contains(webGoodsNum))
                    {
                        drTemp = dtTemp.NewRow();
                        drTemp["WebGoodsNum"] = webGoodsNum;
                        drTemp["WebBarcodeNum"] = row["WebBarcodeNum"];
                        dtTemp.Rows.Add(drTemp);
                    }
                }
                //用线上的数据再次验证，防止又修改上架了
                DataTable dtNoQuantity = _dalKS2_OnlineGoods.GetNoQuantityWebGoodsNum(_ksCustomerEx.KSCustomer_ID, dtTemp);
                // The candidate list is replaced by the styles the database still reports as
                // having no quantity, and only those are taken off shelf.
                webGoodsNumList.Clear();
                foreach (DataRow r in dtNoQuantity.Rows)
                {
                    webGoodsNumList.Add(ConvertService.ConvertToString(r["WebGoodsNum"]));
                }
                // The returned count is the number of confirmed styles, whether or not each
                // off-shelf call succeeds. The outcome of each call only reaches the stock log.
                delist = webGoodsNumList.Count;
            }
            if (delist > 0)
            {
                foreach (string goodsNum in webGoodsNumList)
                {
                    ItemDelisting(_ksCustomerEx.KSCustomer_ID, goodsNum);
                }
            }
            return delist;
        }


        /// <summary>
        /// 线上库存不为0的，系统自动上架
        /// </summary>
        /// <param name="dtAutoOnSale">计算出来的自动上架商品</param>
        /// <returns></returns>
        private DataTable AutoOnSale(DataTable dtAutoOnSale)
        {
            // Returns only the barcodes whose on-shelf call succeeded, in the one-column form that
            // UpdateGoodsStatus receives.
            DataTable dtAutoOnSaleSucceed = new DataTable();
            dtAutoOnSaleSucceed.Columns.Add("Barcode");
            string barcode;
            string webGoodsName;
            string webGoodsNo;
            string webGoodsNum;
            int webQuantity;
            bool result;
            foreach (DataRow row in dtAutoOnSale.Rows)
            {
                barcode = ConvertService.ConvertToString(row["Barcode"]);
                webGoodsName = ConvertService.ConvertToString(row["WebGoods_Name"]);
                webGoodsNo = ConvertService.ConvertToString(row["WebGoods_No"]);
                webGoodsNum = ConvertService.ConvertToString(row["WebGoodsNum"]);
                webQuantity = ConvertService.ConvertToInt(row["WebQuantity"]);
                // Rows with zero or negative WebQuantity are skipped without an API call or a log
                // entry.
                if (webQuantity <= 0) continue;
                result = AutoOnSale(_ksCustomerEx.KSCustomer_ID, barcode, webGoodsName, webGoodsNo, webGoodsNum, webQuantity);
                if (result)
                {
                    DataRow drResult = dtAutoOnSaleSucceed.NewRow();
                    drResult["Barcode"] = barcode;
                    dtAutoOnSaleSucceed.Rows.Add(drResult);
                }
            }
            return dtAutoOnSaleSucceed;
        }

        /// <summary>
        /// 自动上架
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <param name="barcode"></param>
        /// <param name="webGoods_Name"></param>
        /// <param name="webGoods_No"></param>
        /// <param name="webGoodsNum"></param>
        /// <param name="webQuantity"></param>
        private bool AutoOnSale(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, int webQuantity)
        {
            // The log model starts as a success and is switched to a failure on each failing path.
            // Because it is saved in finally, every attempt leaves exactly one log entry,
            // including the early return true.
            Kingshop.Entity.KS2_StockLog model = new Kingshop.Entity.KS2_StockLog();
            model.Barcode = barcode;
            model.FailMessage = "自动上架成功!";
            model.IsSuccess = true;
            model.KSCustomer_ID = ksCustomer_ID;
            model.LastUpdateTime = DateTime.Now;
            model.OnlineQuantity = webQuantity;
            // IsAutoUpdate from the base class marks the entry as an automatic or a manual sync.
            model.SyncType = IsAutoUpdate ? "自动" : "手工";
            model.WebGoods_Name = webGoods_Name;
            model.WebGoods_No = webGoods_No;
            // successFlag starts false, so a null reply, empty op_results or a missing key all
            // count as failure.
            bool? successFlag = false;
            try
            {
                List<string> ids = new List<string>();
                string failMessage = "";
                ids.Add(webGoodsNum);
                // A success is counted only when op_results holds true for this style number.
                vipapis.marketplace.product.OnShelfResponse result = _apiClient.OnShelf(ids);
                if (result != null && result.GetOp_results() != null && result.GetOp_results().Count > 0)
                {
                    if (!result.GetOp_results().TryGetValue(webGoodsNum, out successFlag)) successFlag = false;
                }
                if (successFlag.HasValue && successFlag.Value)
                {
                    return true;
                }
                else
                {
                    // On failure, the reason comes from shelf_results for the same style number
                    // when present; otherwise the message ends with an empty reason.
                    if (result != null && result.GetShelf_results() != null && result.GetShelf_results().Count > 0)
                    {
                        vipapis.marketplace.product.ShelfResult sr = null;
                        if (result.GetShelf_results().TryGetValue(webGoodsNum, out sr))
                        {
                            if (sr != null)
                            {
                                failMessage = sr.GetResult_message();
                            }
                        }
                    }
                    model.IsSuccess = false;
                    model.FailMessage = "自动上架失败，原因：" + failMessage;
                    return false;
                }
            }
            catch (Exception ex)
            {
                model.IsSuccess = false;
                model.FailMessage = "自动上架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                _dalKS2_StockLog.SaveStockLogAsync(model);
            }
        }

        /// <summary>
        /// 宝贝下架
        /// </summary>
        /// <param name="ksCustomer_ID"></param>
        /// <returns></returns>
        bool ItemDelisting(string ksCustomer_ID, string webGoodsNum)
        {
            // The log entry records the style number in WebGoods_No, with an empty barcode and
            // name and an online quantity of 0, because the off-shelf call is made per style
            // number.
            Kingshop.Entity.KS2_StockLog model = new Kingshop.Entity.KS2_StockLog();
            model.Barcode = "";
            model.FailMessage = "自动下架成功!";
            model.IsSuccess = true;
            model.KSCustomer_ID = ksCustomer_ID;
            model.LastUpdateTime = DateTime.Now;
            model.OnlineQuantity = 0;
            model.SyncType = IsAutoUpdate ? "自动" : "手工";
            model.WebGoods_Name = "";
            model.WebGoods_No = webGoodsNum;
            bool? successFlag = false;
            string failMessage = "";
            try
            {
                List<string> ids = new List<string>();
                ids.Add(webGoodsNum);
                // Success is read from op_results by style number, and a failure reason from
                // shelf_results, in the same way as in AutoOnSale.
                vipapis.marketplace.product.OffShelfResponse result = _apiClient.OffShelf(ids, 1);
                if (result != null && result.GetOp_results() != null && result.GetOp_results().Count > 0)
                {
                    if (!result.GetOp_results().TryGetValue(webGoodsNum, out successFlag)) successFlag = false;
                }
                if (successFlag.HasValue && successFlag.Value)
                {
                    return true;
                }
                else
                {
                    if (result != null && result.GetShelf_results() != null && result.GetShelf_results().Count > 0)
                    {
                        vipapis.marketplace.product.ShelfResult sr = null;
                        if (result.GetShelf_results().TryGetValue(webGoodsNum, out sr))
                        {
                            if (sr != null)
                            {
                                failMessage = sr.GetResult_message();
                            }
                        }
                    }
                    model.IsSuccess = false;
                    model.FailMessage = "自动下架失败，原因：" + failMessage;
                    return false;
                }
            }
            catch (Exception ex)
            {
                model.IsSuccess = false;
                model.FailMessage = "自动下架失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                _dalKS2_StockLog.SaveStockLogAsync(model);
            }
        }

        /// <summary>
        /// 更新SKU的库存信息
        /// </summary>
        bool UploadStockWithResult(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity, bool isFenxiao, bool isGongxiao, string properties)
        {
            // The log keeps the platform quantity before the update as OnlineQuantity and the
            // requested quantity as UpdateQuantity, captured before negative values are clamped.
            Kingshop.Entity.KS2_StockLog model = new Kingshop.Entity.KS2_StockLog();
            model.Barcode = barcode;
            model.FailMessage = "成功";
            model.IsSuccess = true;
            model.KSCustomer_ID = ksCustomer_ID;
            model.LastUpdateTime = DateTime.Now;
            model.OnlineQuantity = webQuantity;
            model.SyncType = IsAutoUpdate ? "自动" : "手工";
            model.UpdateQuantity = quantity;
            model.WebGoods_Name = webGoods_Name;
            model.WebGoods_No = webGoods_No;
            try
            {
                // Negative stock is sent as 0: -4 goes to the platform as 0, while the log still
                // shows -4.
                if (quantity < 0) quantity = 0;
                vipapis.marketplace.inventory.UpdateSkuStockResponse result = _apiClient.UpdateSkuStock(webBarCodeNum, quantity);
                // A null or false success flag counts as failure and returns false.
                if (result.GetSuccess().HasValue && result.GetSuccess().Value)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                model.IsSuccess = false;
                model.FailMessage = "失败，原因：" + ex.ToString();
                return false;
            }
            finally
            {
                // Saving in finally gives one log entry per SKU attempt, including calls that
                // threw.
                _dalKS2_StockLog.SaveStockLogAsync(model);
            }
        }
    }
}
