/*
 * Pushes one customer's computed stock quantities to the platform through the central API client
 * and records every outcome. Upload chooses one of three paths from the platform ID and stored
 * options: single-warehouse (UploadStock), per-store (UploadMultiStoreStock) or per-warehouse
 * (UploadChainStock). FullUpload always takes the single-warehouse path and turns off the
 * unchanged-quantity check. Each path first downloads related orders, or goods for platform 45,
 * then reads stock rows from the stock-sync data layer and sends them in pages of 100 to a batch
 * helper. Rows the platform accepts are copied into the dtUploadSucceed table passed by ref, which
 * is written back as the new web and last-sync quantities. Each page attempt is also written row
 * by row to the stock log, using the schema cached in DtStockLog.
 */
using Kingshop.Api.Central;
using CommonExtend;
using Kingshop.Dal;
using Torvoza.Kingshop.Commons;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using Torvoza.Kingshop.NewDal;

namespace Kingshop.Api
{
    /// <summary>
    /// Depends on members of the Stock base class: _ksCustomerEx, _dalKS2_StockSync,
    /// _dalKS2_OnlineGoods, _dalKS2_StockLog and IsAutoUpdate. An instance serves the one customer
    /// given to the constructor, and the DtStockLog field keeps state across calls on that
    /// instance.
    /// </summary>
    public class StockCentral : Stock, IStock
    {
        /// <summary>
        /// Built once from the same customer object as the base class, so every platform call made
        /// here (batch upload, single upload, item listing) goes through this one client.
        /// </summary>
        private readonly ApiClient _apiClient;

        /// <summary>
        /// Loaded from _dalKS2_StockLog.GetTempTable() the first time a batch helper writes its
        /// log, and kept for the life of the instance. Only its schema is used after that: each
        /// batch clones it into a fresh empty table, so no log rows collect in this field.
        /// </summary>
        DataTable DtStockLog = null;
        /// <summary>
        /// Only builds the API client; the base constructor receives the same customer object.
        /// </summary>
        public StockCentral(KSCustomerEx ksCustomerEx)
            : base(ksCustomerEx)
        {
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// Runs one sync for the barcodes in dtBarcode. The method fixes the mode flags, prepares
        /// the shared result tables, calls one path helper, writes back the accepted rows, tries
        /// auto-listing and stamps the UploadTime option. It returns Code 1 on success, or Code -1
        /// with the exception message when any step throws. The accumulated log text is saved in
        /// the finally block, so it is written on both outcomes.
        /// </summary>
        public ApiResult Upload(DataTable dtBarcode)
        {
            #region 判断门店库存
            // isMultiWarehouse is only ever set to true together with isMultiStore. So in practice
            // there are three states: neither flag (single path), store only (per-store path), or
            // both (per-warehouse path).
            bool isMultiStore = false;
            bool isMultiWarehouse = false;
            if (_ksCustomerEx.PlatformID == 20)
            {
                #region 门店
                // On platform 20 both options must be on for per-store mode. Only when that fails
                // is the warehouse-goods option checked, and that option turns on both flags. If
                // the first test passes, the warehouse option is never read.
                if (new Kingshop.Dal.KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.WEIXINMALL_ISMULTISTORE) && new Kingshop.Dal.KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.YHD_IsUpdateOnlineStockToDefaultStock))
                {
                    //启用门店同步库存，调用多库存接口
                    isMultiStore = true;
                }
                else if (new Kingshop.Dal.KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.TMALLCURRENCY_IsUpdateStockToWareHouseGoods))
                {
                    //启用仓内货品，调用多库存接口
                    isMultiStore = true;
                    isMultiWarehouse = true;
                } 
                #endregion
            }
            // This is a separate if, not an else-if, so it is evaluated after the platform 20
            // block whatever that block decided. It can only turn isMultiStore on.
            if (_ksCustomerEx.PlatformID == Convert.ToInt32(EPlatform.WEI_XIN_MALL))
            {
                #region 微商城门店
                if (new Kingshop.Dal.KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.WEIXINMALL_ISMULTISTORE))
                {
                    //启用门店同步库存，调用多库存接口
                    isMultiStore = true;
                }
                #endregion
            }

            // Platforms 40 and 45 always use the per-warehouse path, and platform 37 uses it only
            // when the multi-warehouse option is on. These branches only assign true, so they
            // never undo a flag set above.
            if (_ksCustomerEx.PlatformID == 40)
            {
                isMultiStore = true;
                isMultiWarehouse = true;
            }
            else if (_ksCustomerEx.PlatformID == 37 && new Kingshop.Dal.KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.IsUpdateStockToMultiWarehouse))
            {
                isMultiWarehouse = true;
                isMultiStore = true;
            }
            else if (_ksCustomerEx.PlatformID == 45)
            {
                //欧洲 同步库存方式 货品分仓 使用多库存接口
                isMultiStore = true;
                isMultiWarehouse = true;
            }

            #endregion

            ApiResult _apiResult = new ApiResult();
            // The path helpers fill this table with the accepted rows. Any extra column they write
            // must exist here, or the assignment throws. OnlineArea_ID is written by both the
            // store and warehouse paths, so it is added whenever isMultiStore is true. biddingno
            // and price are written only for VIP rows by the single path.
            DataTable dtUploadSucceed = new DataTable();//DataTable, Columns： WebBarcodeNum WebQuantity LastSyncQuantity Barcode
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");
            if (isMultiStore)
            {
                dtUploadSucceed.Columns.Add("OnlineArea_ID");
            }
            if (_ksCustomerEx.PlatformID == Convert.ToInt32(EPlatform.VIP))
            {
                dtUploadSucceed.Columns.Add("biddingno");
                dtUploadSucceed.Columns.Add("price", typeof(decimal));
            }

            // Only the single-warehouse path adds rows here, for platform 36 rows with SkuType 10.
            // The table goes to UpdateWebQuantity together with dtUploadSucceed, so its columns
            // must match what UploadStock writes.
            DataTable dtTimeStocksParam = new DataTable();
            dtTimeStocksParam.Columns.Add("KSCustomer_ID");
            dtTimeStocksParam.Columns.Add("WebGoodsNum");
            dtTimeStocksParam.Columns.Add("WebBarcodeNum");
            dtTimeStocksParam.Columns.Add("Barcode");
            dtTimeStocksParam.Columns.Add("TimeEffect");
            dtTimeStocksParam.Columns.Add("LastSyncStepStockQuantity");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始同步[{1}]中台[{2}]平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, _ksCustomerEx.PlatformCode));

            try
            {
                DataTable dtDiffBarcode;
                // Checking isMultiWarehouse first is what sends the "both flags" state to
                // UploadChainStock. If the order were swapped, those customers would fall into the
                // per-store branch.
                if (isMultiWarehouse)
                {
                    //多库存自动同步
                    dtDiffBarcode = UploadChainStock(ref dtUploadSucceed, ref sb, dtBarcode);
                }
                else if (!isMultiStore)
                {
                    #region 单仓库存同步

                    dtDiffBarcode = UploadStock(ref dtUploadSucceed, ref sb, dtBarcode, ref dtTimeStocksParam);


                    #endregion
                }
                else
                {
                    #region 门店库存同步
                    dtDiffBarcode = UploadMultiStoreStock(ref dtUploadSucceed, ref sb, dtBarcode);
                    #endregion
                }
                // Every barcode in the table returned by the chosen helper is appended to the log
                // as a comma-separated list.
                if (dtDiffBarcode.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow item in dtDiffBarcode.Rows)
                    {
                        sb.Append(item["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }
                // The write-back depends on the mode. Single mode writes quantities plus
                // time-stock steps. Warehouse mode writes per-area quantities. Per-store mode
                // (isMultiStore true, isMultiWarehouse false) matches neither branch, because
                // UploadMultiStoreStock already wrote each store itself and cleared this table
                // between stores.
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    if (!isMultiStore)
                    {
                        _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed, dtTimeStocksParam);
                    }
                    else if (isMultiWarehouse)
                    {
                        _dalKS2_OnlineGoods.UpdateMultiStoreWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                    }
                }
                // Gets the input barcode table, unlike FullUpload, which passes the accepted rows.
                // ItemListing catches its own exceptions, so a listing failure cannot turn this
                // result into -1.
                ItemListing(dtBarcode);

                // This line is reached only when every step above completed without throwing, so
                // UploadTime records the last sync that finished.
                new Kingshop.Dal.KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.UploadTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                _apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                _apiResult.Code = -1;
                _apiResult.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                Log.SaveLog("线上库存同步", sb.ToString());
            }

            return _apiResult;
        }

        /// <summary>
        /// Syncs all stock for the customer through the single-warehouse path, with no barcode
        /// table and with isAll set. On success it returns Code 0, and -1 with the message on an
        /// exception. The log is saved in finally in the same way as in Upload.
        /// </summary>
        public override ApiResult FullUpload()
        {
            ApiResult _apiResult = new ApiResult();
            StringBuilder sb = new StringBuilder();
            // No OnlineArea_ID column is added because only the single-warehouse helper runs here,
            // and that helper never writes that column.
            DataTable dtUploadSucceed = new DataTable();//DataTable, Columns： WebBarcodeNum WebQuantity LastSyncQuantity Barcode
            dtUploadSucceed.Columns.Add("WebBarcodeNum");
            dtUploadSucceed.Columns.Add("WebQuantity");
            dtUploadSucceed.Columns.Add("LastSyncQuantity");
            dtUploadSucceed.Columns.Add("Barcode");
            if (_ksCustomerEx.PlatformID == Convert.ToInt32(EPlatform.VIP))
            {
                dtUploadSucceed.Columns.Add("biddingno");
                dtUploadSucceed.Columns.Add("price", typeof(decimal));
            }

            DataTable dtTimeStocksParam = new DataTable();
            dtTimeStocksParam.Columns.Add("KSCustomer_ID");
            dtTimeStocksParam.Columns.Add("WebGoodsNum");
            dtTimeStocksParam.Columns.Add("WebBarcodeNum");
            dtTimeStocksParam.Columns.Add("Barcode");
            dtTimeStocksParam.Columns.Add("TimeEffect");
            dtTimeStocksParam.Columns.Add("LastSyncStepStockQuantity");

            sb.AppendLine(string.Format("[{0}]开始同步[{1}]中台[{2}]平台线上库存，参数：无", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, _ksCustomerEx.PlatformCode));

            try
            {
                // A null barcode table goes to both the order download and GetKSStockEx.
                // isAll=true bypasses the unchanged-quantity skip, so every stock row is sent
                // unless the VIP in-stock checks drop it.
                DataTable dtDiffBarcode = UploadStock(ref dtUploadSucceed, ref sb, null, ref dtTimeStocksParam, true);
                if (dtDiffBarcode.Rows.Count > 0)
                {
                    sb.Append("未处理条形码：");
                    foreach (DataRow item in dtDiffBarcode.Rows)
                    {
                        sb.Append(item["Barcode"]);
                        sb.Append(",");
                    }
                    sb.AppendLine();
                }
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    _dalKS2_OnlineGoods.UpdateWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed, dtTimeStocksParam);
                }
                // Only the barcodes that were actually accepted are offered for auto-listing,
                // because the Barcode column of dtUploadSucceed holds exactly those.
                ItemListing(dtUploadSucceed);

                _apiResult.Code = 0;
            }
            catch (Exception ex)
            {
                _apiResult.Code = -1;
                _apiResult.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]同步异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine(string.Format("[{0}]结束同步", Utils.DateTimeNowString()));
                Log.SaveLog("线上库存同步", sb.ToString());
            }

            return _apiResult;
        }
        /// <summary>
        /// Single-warehouse sync. It downloads related orders, reads stock and time-step tables,
        /// filters rows to send, uploads them in pages of 100 and copies the accepted rows into
        /// dtUploadSucceed. For platform 36 it also copies time-step rows into dtTimeStocksResult.
        /// A failed order download throws, and the caller catches it.
        /// </summary>
        private DataTable UploadStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode, ref DataTable dtTimeStocksResult, bool isAll = false)
        {
            DataTable dtDiffBarcode = new DataTable();
            dtDiffBarcode.Columns.Add("WebBarcodeNum");
            dtDiffBarcode.Columns.Add("WebQuantity");
            dtDiffBarcode.Columns.Add("Barcode");
            Tool toolApi = new Tool();
            #region 下载待处理订单

            // Pending orders are downloaded before stock is read. A negative code aborts the whole
            // sync through the exception, so no quantities are sent or written back.
            ApiResult result = toolApi.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            if (result.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + result.Msg);
            }

            #endregion

            // For platform 45 the online goods are downloaded and InitCentralOnlineGoods is called
            // before the stock query runs. The download's return value is not checked here.
            if (_ksCustomerEx.PlatformID == 45)//欧洲
            {
                //天猫国际下载线上货品信息 
                GoodsCentral goods = new GoodsCentral(_ksCustomerEx);
                goods.Download(null);
                _dalKS2_StockSync.InitCentralOnlineGoods(_ksCustomerEx.KSCustomer_ID);
            }


            // The returned DataSet must contain tables named KS2_Stock and KS2_TimeStocks. The
            // stock rows must carry every column read below (Quantity, LastSyncQuantity,
            // WebQuantity, SkuType, the three key columns, biddingno, GoodsStatus, price, Barcode,
            // WebGoods_Name, WebGoods_No). A missing column throws when it is read.
            DataSet dsResult = _dalKS2_StockSync.GetKSStockEx(_ksCustomerEx.KSCustomer_ID, dtBarcode);  //根据KSCustomer_ID求所有条形码的库存量
            DataTable ds = dsResult.Tables["KS2_Stock"];
            DataTable dsTimeStocks = dsResult.Tables["KS2_TimeStocks"];
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), ds.Rows.Count.ToString()));

            List<DataRow> uploadRows = new List<DataRow>();
            // Mode 1 compares the computed quantity with the quantity currently online
            // (WebQuantity). Any other value compares it with the quantity this tool last sent
            // (LastSyncQuantity).
            int comparisonMode = ConvertService.ConvertToInt(new Kingshop.Dal.KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));//库存比较方式
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, comparisonMode));
            foreach (DataRow dr in ds.Rows)
            {
                int quantity = ConvertService.ConvertToInt(dr["Quantity"]);
                int lastSyncQuantity = ConvertService.ConvertToInt(dr["LastSyncQuantity"]);
                if (comparisonMode == 1)
                {
                    lastSyncQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                }
                // The clamp only affects the comparison; the row's own Quantity stays negative
                // until the batch helper sets it to 0. Example: Quantity -3 with LastSyncQuantity
                // 0 becomes 0 == 0, so the row is skipped as unchanged.
                if (quantity < 0)
                {
                    quantity = 0;
                }
                // Unchanged rows are dropped unless isAll is set. The exception is platform 36
                // with SkuType 10: such a row is kept when a matching time-stock row exists, and
                // also when the time-stock table is null or empty. It is dropped only when that
                // table has rows and none of them match.
                if (!isAll && quantity == lastSyncQuantity)
                {
                    //代表库存相同，是否属于分时库存同步
                    if (_ksCustomerEx.PlatformID == 36 && ConvertService.ConvertToInt(dr["SkuType"]) == 10)
                    {
                        //如果属于分时库存外壳商品，且存在分时库存记录，需判断是否有对应的分时库存记录
                        if (dsTimeStocks != null && dsTimeStocks.Rows.Count > 0)
                        {
                            // A row matches when KSCustomer_ID, WebGoodsNum and WebBarcodeNum are
                            // equal after trimming, ignoring case. The same three-key match is
                            // used again below, when results are copied and when the request is
                            // built.
                            if (!dsTimeStocks.AsEnumerable().Any(r =>
                                                    ConvertService.ConvertToString(r["KSCustomer_ID"]).Trim().Equals(ConvertService.ConvertToString(dr["KSCustomer_ID"]).Trim(), StringComparison.InvariantCultureIgnoreCase) &&
                                                    ConvertService.ConvertToString(r["WebGoodsNum"]).Trim().Equals(ConvertService.ConvertToString(dr["WebGoodsNum"]).Trim(), StringComparison.InvariantCultureIgnoreCase) &&
                                                    ConvertService.ConvertToString(r["WebBarcodeNum"]).Trim().Equals(ConvertService.ConvertToString(dr["WebBarcodeNum"]).Trim(), StringComparison.InvariantCultureIgnoreCase)))
                            {
                                continue;//没有对应的分时库存记录，跳过
                            }
                        }
                    }
                    else//不属于分时库存外壳商品，那就跳过
                    {
                        continue;
                    }
                }
                // On VIP, an instock item with no bidding number is not sent. An instock item is
                // never sent with a quantity of 0 or less.
                if (_ksCustomerEx.PlatformID == Convert.ToInt32(EPlatform.VIP))//唯品会，无竞拍的下架商品不更新库存
                {
                    // These VIP checks run even when isAll is true, so a full upload still skips
                    // in-stock items that have no bidding number or have a zero quantity.
                    if (string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["biddingno"])) && ConvertService.ConvertToString(dr["GoodsStatus"]) == "instock")
                    {
                        continue;
                    }
                    if (quantity <= 0 && ConvertService.ConvertToString(dr["GoodsStatus"]) == "instock")
                    {
                        continue;
                    }
                }

                uploadRows.Add(dr);
            }
            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), uploadRows.Count.ToString()));

            //做分页上传操作
            int hasDeal = 0;
            int indexBase = 0;
            const int pageSize = 100;
            // Read as milliseconds by Thread.Sleep. The pause runs after every page, including the
            // last one. Zero or a negative value means no pause.
            int threadSleep = ConvertService.ConvertToInt(new Kingshop.Dal.KS2_Options().GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.KS2_UploadStockThreadSleep));//延时同步时间

            // The loop runs until all rows are covered. Example: 250 rows give pages of 100, 100
            // and 50 at indexBase 0, 1 and 2, and the loop ends when 3*100 >= 250.
            while (indexBase * pageSize < uploadRows.Count)
            {
                var uploadRowsTemp = uploadRows.Skip(indexBase * pageSize).Take(pageSize).ToList();
                // Returns every row of the page when the reply code is absent or "0", and only the
                // listed successes on a partial failure. It returns an empty list on any other
                // failure or on an exception.
                var succeedRows = UploadStock(uploadRowsTemp, dsTimeStocks);

                if (succeedRows.Count > 0)
                {
                    foreach (DataRow dr in succeedRows)
                    {
                        #region 增加一行到需要更新库存表
                        DataRow newRow = dtUploadSucceed.NewRow();
                        newRow["WebBarcodeNum"] = ConvertService.ConvertToString(dr["WebBarcodeNum"]).Trim();
                        // Both quantities get the value actually sent. The batch helper has
                        // already set negative Quantity values to 0 on these same DataRow objects,
                        // so a row computed as -3 is stored as 0.
                        newRow["WebQuantity"] = ConvertService.ConvertToInt(dr["Quantity"]);
                        newRow["LastSyncQuantity"] = ConvertService.ConvertToInt(dr["Quantity"]);
                        newRow["Barcode"] = ConvertService.ConvertToString(dr["Barcode"]).Trim();
                        if (_ksCustomerEx.PlatformID == Convert.ToInt32(EPlatform.VIP))//唯品会
                        {
                            newRow["biddingno"] = ConvertService.ConvertToString(dr["biddingno"]);
                            // Multiplied by 100 to match the price sent in the request, so the
                            // stored value is the one the platform received.
                            newRow["price"] = ConvertService.ConvertToDecimal(dr["price"]) * 100;
                        }
                        dtUploadSucceed.Rows.Add(newRow);


                        #endregion
                        // For each accepted time-split row, every matching time-step row is
                        // copied, with its current StepStockQuantity as the new
                        // LastSyncStepStockQuantity. The request itself carried only the steps
                        // whose quantity differed from the last sync.
                        if (_ksCustomerEx.PlatformID == 36)
                        {
                            if (dr["SkuType"] != null && ConvertService.ConvertToInt(dr["SkuType"]) == 10)//属于分时库存的外壳商品
                            {
                                var drs = dsTimeStocks.AsEnumerable().Where(r =>
                                                    ConvertService.ConvertToString(r["KSCustomer_ID"]).Trim().Equals(ConvertService.ConvertToString(dr["KSCustomer_ID"]).Trim(), StringComparison.InvariantCultureIgnoreCase) &&
                                                    ConvertService.ConvertToString(r["WebGoodsNum"]).Trim().Equals(ConvertService.ConvertToString(dr["WebGoodsNum"]).Trim(), StringComparison.InvariantCultureIgnoreCase) &&
                                                    ConvertService.ConvertToString(r["WebBarcodeNum"]).Trim().Equals(ConvertService.ConvertToString(dr["WebBarcodeNum"]).Trim(), StringComparison.InvariantCultureIgnoreCase)
                                    );
                                foreach (DataRow row in drs)
                                {
                                    DataRow rowTimeStocks = dtTimeStocksResult.NewRow();
                                    rowTimeStocks["KSCustomer_ID"] = ConvertService.ConvertToString(row["KSCustomer_ID"]).Trim();
                                    rowTimeStocks["WebGoodsNum"] = ConvertService.ConvertToString(row["WebGoodsNum"]).Trim();
                                    rowTimeStocks["WebBarcodeNum"] = ConvertService.ConvertToString(row["WebBarcodeNum"]).Trim();
                                    rowTimeStocks["Barcode"] = ConvertService.ConvertToString(row["Barcode"]).Trim();
                                    rowTimeStocks["TimeEffect"] = ConvertService.ConvertToInt(row["TimeEffect"]);
                                    rowTimeStocks["LastSyncStepStockQuantity"] = ConvertService.ConvertToInt(row["StepStockQuantity"]);
                                    dtTimeStocksResult.Rows.Add(rowTimeStocks);
                                }

                            }
                        }


                        hasDeal++;
                    }
                }
                indexBase++;
                if (threadSleep > 0)
                {
                    Thread.Sleep(threadSleep);
                }
            }
            // Failures are counted as selected rows minus accepted rows minus unprocessed rows.
            // Example: 250 selected and 230 accepted logs 230 successes and 20 failures.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个", Utils.DateTimeNowString(), hasDeal.ToString(), (uploadRows.Count - hasDeal - dtDiffBarcode.Rows.Count).ToString()));
            return dtDiffBarcode;
        }

        /// <summary>
        /// 门店库存更新
        /// </summary>
        /// <param name="dtUploadSucceed"></param>
        /// <param name="sb"></param>
        /// <param name="dtBarcode"></param>
        /// <returns></returns>
        private DataTable UploadMultiStoreStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            DataTable dtDiffBarcode = new DataTable();
            dtDiffBarcode.Columns.Add("WebBarcodeNum");
            dtDiffBarcode.Columns.Add("WebQuantity");
            dtDiffBarcode.Columns.Add("Barcode");
            Tool toolApi = new Tool();
            #region 下载待处理订单

            // The download is wrapped in start/end log lines, so its duration shows in the sync
            // log. A negative code aborts the whole sync as in the single path.
            sb.AppendLine(string.Format("[{0}]开始下载相关订单", Utils.DateTimeNowString()));
            ApiResult result = toolApi.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
            sb.AppendLine(string.Format("[{0}]结束下载相关订单", Utils.DateTimeNowString()));

            if (result.Code < 0)
            {
                throw new Exception("同步库存前订单下载出错，原因：" + result.Msg);
            }

            #endregion
            //获取门店列表
            Kingshop.Dal.KS2_Customer customerDal = new Kingshop.Dal.KS2_Customer();
            // Each store row must have StoreID and StoreStatus columns. Stores are processed in
            // the order they are returned.
            DataTable dtStore = customerDal.GetKS2_StoreInfoByksCustomerID(_ksCustomerEx.KSCustomer_ID);
            sb.AppendLine(string.Format("[{0}]获取到{1}个门店", Utils.DateTimeNowString(), dtStore.Rows.Count.ToString()));
            foreach (DataRow dtrow in dtStore.Rows)
            {
                // Cleared at the start of each store, so the table only ever holds the current
                // store's rows. When the method returns, the caller sees at most the last store's
                // rows, and Upload does not write them a second time.
                dtUploadSucceed.Clear();
                string storeID = ConvertService.ConvertToString(dtrow["StoreID"]);
                if (string.IsNullOrEmpty(storeID))
                {
                    continue;
                }
                // Applies only to WEI_XIN_MALL. Any status other than Enable, including a value
                // that fails to convert, skips the store.
                if (_ksCustomerEx.PlatformID == Convert.ToInt32(EPlatform.WEI_XIN_MALL) && ConvertService.ConvertToInt(dtrow["StoreStatus"]) != (int)EStoreStatus.Enable)
                {
                    //微商城门店平台，要求门店必须启用才可以正常同步库存
                    sb.AppendLine(string.Format("[{0}]{1}门店已停用，跳过同步", Utils.DateTimeNowString(), storeID));
                    continue;
                }
                sb.AppendLine(string.Format("[{0}]开始同步{1}门店的库存", Utils.DateTimeNowString(), storeID));
                DataTable dsResult = _dalKS2_StockSync.GetKSStockForMultiStore(_ksCustomerEx.KSCustomer_ID, storeID, dtBarcode);  //根据KSCustomer_ID求所有条形码的库存量
                sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dsResult.Rows.Count.ToString()));
                sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), dsResult.Rows.Count.ToString()));
                #region
                int hasDeal = 0;
                List<DataRow> uploadRows = new List<DataRow>();
                foreach (DataRow dr in dsResult.Rows)
                {
                    uploadRows.Add(dr);
                }
                //做分页上传操作
                int indexBase = 0;
                const int pageSize = 100;
                while (indexBase * pageSize < uploadRows.Count)
                {
                    var uploadRowsTemp = uploadRows.Skip(indexBase * pageSize).Take(pageSize).ToList();
                    // The store ID is passed as onlineArea_ID with the default type 1, so it is
                    // sent as the shop number with type "2". The boolean result means the whole
                    // page succeeds or fails; there is no per-row partial success on this path.
                    bool succeed = UploadMultiStoreStock(uploadRowsTemp, storeID);

                    if (succeed)
                    {
                        foreach (DataRow dr in uploadRowsTemp)
                        {
                            #region 增加一行到需要更新库存表
                            DataRow newRow = dtUploadSucceed.NewRow();
                            newRow["WebBarcodeNum"] = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                            newRow["WebQuantity"] = ConvertService.ConvertToInt(dr["Quantity"]);
                            newRow["LastSyncQuantity"] = ConvertService.ConvertToInt(dr["Quantity"]);
                            newRow["Barcode"] = ConvertService.ConvertToString(dr["Barcode"]);
                            // Taken from the stock row, not from storeID, so the written area is
                            // whatever the stock query returned for that row.
                            newRow["OnlineArea_ID"] = ConvertService.ConvertToString(dr["OnlineArea_ID"]);
                            dtUploadSucceed.Rows.Add(newRow);
                            #endregion
                            hasDeal++;
                        }
                    }
                    indexBase++;
                }
                #endregion
                sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个", Utils.DateTimeNowString(), hasDeal.ToString(), (dsResult.Rows.Count - hasDeal - dtDiffBarcode.Rows.Count).ToString()));
                if (dtUploadSucceed.Rows.Count > 0)
                {
                    // Written once per store, right after that store's pages. An exception in a
                    // later store leaves the earlier stores already saved.
                    _dalKS2_OnlineGoods.UpdateMultiStoreWebQuantity(_ksCustomerEx.KSCustomer_ID, dtUploadSucceed);
                }
            }
            return dtDiffBarcode;
        }

        /// <summary>
        /// Sends one page to the batch upload API and returns the rows the platform accepted. In
        /// finally it writes one stock-log row per page row, whichever way the call ended, and
        /// resolves failures per row from the reply's errorList when one is present.
        /// </summary>
        private List<DataRow> UploadStock(List<DataRow> uploadRowsTemp, DataTable dtTimeStocks)
        {

            Kingshop.Entity.KS2_StockLog _stockLogEntity = new Kingshop.Entity.KS2_StockLog();
            List<DataRow> uploadStockSucceed = new List<DataRow>();
            _stockLogEntity.FailMessage = "成功";
            _stockLogEntity.IsSuccess = true;
            _stockLogEntity.SyncType = IsAutoUpdate ? "自动" : "手工";
            string returnMsg = string.Empty;
            string requestJson = string.Empty;
            JObject jo = null;
            try
            {
                #region 赋值Json数组
                foreach (DataRow dr in uploadRowsTemp)
                {
                    // Negative quantities are set to 0 in the caller's DataRow objects. The
                    // request, the success table and the log's UpdateQuantity therefore all see 0,
                    // never the negative value.
                    if (ConvertService.ConvertToInt(dr["Quantity"]) < 0)
                    {
                        dr["Quantity"] = 0;
                    }
                }
                List<Api.Central.UploadStockRequest.StockData> uploadData = new List<Api.Central.UploadStockRequest.StockData>();
                foreach (DataRow dr in uploadRowsTemp)
                {
                    Api.Central.UploadStockRequest.StockData vipGoodsData = new Api.Central.UploadStockRequest.StockData();
                    // The SKU is trimmed before sending, but the success match further down
                    // compares the untrimmed WebBarcodeNum against the returned sku.
                    vipGoodsData.sku = ConvertService.ConvertToString(dr["WebBarcodeNum"]).Trim();
                    vipGoodsData.goodsNo = ConvertService.ConvertToString(dr["WebGoodsNum"]);
                    vipGoodsData.quantity = ConvertService.ConvertToInt(dr["Quantity"]);
                    if (_ksCustomerEx.PlatformID == Convert.ToInt32(EPlatform.VIP))//唯品会
                    {
                        vipGoodsData.biddingNo = ConvertService.ConvertToString(dr["biddingno"]);
                        vipGoodsData.price = ConvertService.ConvertToDecimal(dr["price"]) * 100;
                        vipGoodsData.oldQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                        vipGoodsData.status = ConvertService.ConvertToString(dr["GoodsStatus"]);
                    }
                    // Platform 39 receives a delta, not an absolute quantity. Example: Quantity 8
                    // with WebQuantity 5 sends 3; Quantity 0 with WebQuantity 5 sends -5. The log
                    // still records the absolute target as UpdateQuantity.
                    if (_ksCustomerEx.PlatformID == 39)
                    {
                        vipGoodsData.quantity = vipGoodsData.quantity - ConvertService.ConvertToInt(dr["WebQuantity"]);
                    }
                    if (_ksCustomerEx.PlatformID == 36)
                    {
                        var skutype = ConvertService.ConvertToString(dr["skuType"]);
                        vipGoodsData.skuType = skutype;
                        var mutilTimeStocks = new List<Api.Central.UploadStockRequest.multiTimeStocks>();
                        // Only time steps whose StepStockQuantity differs from
                        // LastSyncStepStockQuantity are sent. For a skuType other than "10" the
                        // list stays empty but is still assigned, so the field is never null for
                        // platform 36.
                        if (skutype == "10")
                        {
                            var drs = dtTimeStocks.AsEnumerable().Where(a =>
                                                                 ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim().Equals(ConvertService.ConvertToString(dr["KSCustomer_ID"]).Trim(), StringComparison.InvariantCultureIgnoreCase) &&
                                                                 ConvertService.ConvertToString(a["WebGoodsNum"]).Trim().Equals(ConvertService.ConvertToString(dr["WebGoodsNum"]).Trim(), StringComparison.InvariantCultureIgnoreCase) &&
                                                                 ConvertService.ConvertToString(a["WebBarcodeNum"]).Trim().Equals(ConvertService.ConvertToString(dr["WebBarcodeNum"]).Trim(), StringComparison.InvariantCultureIgnoreCase) &&
                                                                 ConvertService.ConvertToInt(a["StepStockQuantity"]) != ConvertService.ConvertToInt(a["LastSyncStepStockQuantity"])
                                    );
                            foreach (DataRow row in drs)
                            {
                                var multiTimeStocksData = new Api.Central.UploadStockRequest.multiTimeStocks();
                                multiTimeStocksData.timeEffect = ConvertService.ConvertToDecimal(row["TimeEffect"]);
                                multiTimeStocksData.stepStockQuantity = ConvertService.ConvertToInt(row["StepStockQuantity"]);
                                mutilTimeStocks.Add(multiTimeStocksData);
                            }
                        }
                        vipGoodsData.multiTimeStocksData = mutilTimeStocks;
                    }
                    uploadData.Add(vipGoodsData);
                }
                #endregion
                #region 调用接口：同步商品库存
                // One call per page. requestJson is filled so it can go into the exception log.
                returnMsg = _apiClient.UploadStock(uploadData, out requestJson);
                #endregion
                // Success means the reply has no code, or its code is "0". A reply that does not
                // parse into a JSON object ends in the catch block, so no row of the page counts
                // as accepted.
                jo = JsonConvert.DeserializeObject(returnMsg) as JObject;
                if (jo["code"] != null && jo["code"].ToString() != "0")
                {
                    _stockLogEntity.IsSuccess = false;
                    _stockLogEntity.FailMessage = returnMsg;
                    Log.SaveLog("库存同步异常ex：", _stockLogEntity.FailMessage);
                    // A partial success is recognised only when data holds non-empty errorList and
                    // non-empty successList. Rows whose WebBarcodeNum matches a successList sku,
                    // ignoring case, are returned. Example: a page of A, B and C with successList
                    // [A, B] and errorList [C] returns rows A and B. A non-zero code without both
                    // lists returns nothing.
                    if (jo.Property("data") != null && !string.IsNullOrWhiteSpace(jo["data"].ToString()) && jo["data"]["errorList"] != null && jo["data"]["successList"] != null && jo["data"]["errorList"].Count() > 0 && jo["data"]["successList"].Count() > 0)
                    {
                        //存在成功、失败，理逻辑与单个的不一不相同，因为各个地方需要更新数据不一样
                        uploadRowsTemp.Where(y => jo["data"]["successList"].Any(x => ConvertService.ConvertToString(x["sku"]).Equals(ConvertService.ConvertToString(y["WebBarcodeNum"]), StringComparison.OrdinalIgnoreCase))).ToList().ForEach(x => uploadStockSucceed.Add(x));
                    }
                    return uploadStockSucceed;
                }
                // A zero or missing code accepts the whole page, without looking at any per-row
                // lists.
                return uploadRowsTemp;
            }
            catch (Exception ex)
            {
                _stockLogEntity.IsSuccess = false;
                _stockLogEntity.FailMessage = "失败，原因：" + ex.ToString();
                Log.SaveLog("库存同步异常ex：", _stockLogEntity.FailMessage + Environment.NewLine + " 请求json:" + requestJson);
                // Returns the list as filled so far; it is empty unless the failure happened while
                // the partial-success rows were being collected.
                return uploadStockSucceed;
            }
            finally
            {
                #region Kingshop统计平台库存日志

                // Runs on every exit path, so each page row gets exactly one log row. Cloning the
                // cached schema gives an empty table with the log columns and no rows from earlier
                // pages.
                if (DtStockLog == null) DtStockLog = _dalKS2_StockLog.GetTempTable();
                DataTable DtTemp = DtStockLog.Clone();
                foreach (DataRow dr in uploadRowsTemp)
                {
                    DataRow newRow = DtTemp.NewRow();
                    DtTemp.Rows.Add(newRow);

                    // The default message is "成功", the whole reply text on a coded failure, or the
                    // exception text after a throw.
                    newRow["FailMessage"] = _stockLogEntity.FailMessage;
                    if (_ksCustomerEx.PlatformID==38)
                    {
                        newRow["FailMessage"] = newRow["FailMessage"]?.ToString() ?? " biddingno:"+ConvertService.ConvertToString(dr["biddingno"]);
                    }
                    newRow["IsSuccess"] = _stockLogEntity.IsSuccess;
                    // On failure each row is resolved on its own. A row in the accepted list is
                    // logged as a success with an empty message. A row with a matching errorList
                    // entry gets that entry's code and message. Any other row keeps the page-level
                    // message.
                    if (!_stockLogEntity.IsSuccess)
                    {
                        #region 失败情况解析

                        if (uploadStockSucceed.Any(x => ConvertService.ConvertToString(x["WebBarcodeNum"]).Equals(ConvertService.ConvertToString(dr["WebBarcodeNum"]), StringComparison.OrdinalIgnoreCase)))
                        {
                            newRow["IsSuccess"] = true;
                            newRow["FailMessage"] = "";
                        }
                        else if (jo != null && jo.Property("data") != null && !string.IsNullOrWhiteSpace(jo["data"].ToString()) && jo["data"]["errorList"] != null && jo["data"]["errorList"].Count() > 0)
                        {
                            var jt = jo["data"]["errorList"].FirstOrDefault(x => ConvertService.ConvertToString(x["sku"]).Equals(ConvertService.ConvertToString(dr["WebBarcodeNum"]), StringComparison.OrdinalIgnoreCase));
                            if (jt != null)
                            {
                                newRow["FailMessage"] = string.Format("同步失败：Code:{0},Msg:{1}", jt["code"], jt["message"]);
                            }
                        }
                        #endregion
                    }
                    newRow["SyncType"] = _stockLogEntity.SyncType = IsAutoUpdate ? "自动" : "手工";
                    newRow["Barcode"] = ConvertService.ConvertToString(dr["Barcode"]);
                    newRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    newRow["LastUpdateTime"] = DateTime.Now;
                    // OnlineQuantity is the quantity online before this sync, and UpdateQuantity
                    // is the clamped quantity sent. For platform 39, UpdateQuantity is the target,
                    // not the delta that was transmitted.
                    newRow["OnlineQuantity"] = ConvertService.ConvertToInt(dr["WebQuantity"]);
                    newRow["UpdateQuantity"] = ConvertService.ConvertToInt(dr["Quantity"]);
                    newRow["WebGoods_Name"] = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                    newRow["WebGoods_No"] = ConvertService.ConvertToString(dr["WebGoods_No"]);
                }
                _dalKS2_StockLog.SaveStockLogAsync(DtTemp);
                #endregion
            }
        }
        /// <summary>
        /// Maps an area ID to the API's address fields. Type 1 sends it as the shop number with
        /// type "2". Type 2 sends it as the warehouse number with type "3". A blank ID or any other
        /// type passes three empty strings. The only call in this file uses type 1.
        /// </summary>
        private bool UploadMultiStoreStock(List<DataRow> uploadRowsTemp, string onlineArea_ID, int type = 1)
        {
            string warehouseNo = string.Empty;
            string shopNo = string.Empty;
            string typeStr = string.Empty;
            if (!string.IsNullOrWhiteSpace(onlineArea_ID))
            {
                if (type == 1)
                {
                    //门店
                    typeStr = "2";
                    shopNo = onlineArea_ID;
                }
                else if (type == 2)
                {
                    //仓
                    typeStr = "3";
                    warehouseNo = onlineArea_ID;
                }
            }
            return UploadMultiStoreStock(uploadRowsTemp, warehouseNo, shopNo, typeStr);
        }
        /// <summary>
        /// Sends one page to a specific warehouse or shop and returns true only when the reply code
        /// is absent or "0". Failure covers the whole page, and every row is logged with the same
        /// message. The ApiClient builds the request from the DataRows themselves.
        /// </summary>
        private bool UploadMultiStoreStock(List<DataRow> uploadRowsTemp,string warehouseNo,string shopNo, string type)
        {
            Kingshop.Entity.KS2_StockLog _stockLogEntity = new Kingshop.Entity.KS2_StockLog();
            _stockLogEntity.FailMessage = "成功";
            _stockLogEntity.IsSuccess = true;
            _stockLogEntity.SyncType = IsAutoUpdate ? "自动" : "手工";
            string returnMsg = string.Empty;
            string requestJson = string.Empty;
            try
            {
                #region 赋值Json数组
                // As in the single path, negative quantities are set to 0 in place, so the
                // caller's success rows and the log both record 0.
                foreach (DataRow dr in uploadRowsTemp)
                {
                    if (ConvertService.ConvertToInt(dr["Quantity"]) < 0)
                    {
                        dr["Quantity"] = 0;
                    }
                }
                #endregion

                #region 调用接口：同步商品库存
                returnMsg = _apiClient.UploadStock(uploadRowsTemp, warehouseNo, shopNo,type, out requestJson);
                #endregion
                JObject jo = JsonConvert.DeserializeObject(returnMsg) as JObject;
                // A reply that is not a JSON object makes this line throw, so the catch returns
                // false and the whole page is logged as failed.
                if (jo["code"] != null && jo["code"].ToString() != "0")
                {
                    _stockLogEntity.IsSuccess = false;
                    _stockLogEntity.FailMessage = returnMsg;
                    Log.SaveLog("库存同步异常ex：", _stockLogEntity.FailMessage);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _stockLogEntity.IsSuccess = false;
                _stockLogEntity.FailMessage = "失败，原因：" + ex.ToString();
                Log.SaveLog("库存同步异常ex：", _stockLogEntity.FailMessage + Environment.NewLine + " 请求json:" + requestJson);
                return false;
            }
            finally
            {
                #region Kingshop统计平台库存日志

                if (DtStockLog == null) DtStockLog = _dalKS2_StockLog.GetTempTable();
                DataTable DtTemp = DtStockLog.Clone();
                foreach (DataRow dr in uploadRowsTemp)
                {
                    DataRow newRow = DtTemp.NewRow();
                    DtTemp.Rows.Add(newRow);

                    newRow["FailMessage"] = _stockLogEntity.FailMessage;
                    newRow["IsSuccess"] = _stockLogEntity.IsSuccess;
                    newRow["SyncType"] = _stockLogEntity.SyncType = IsAutoUpdate ? "自动" : "手工";
                    newRow["Barcode"] = ConvertService.ConvertToString(dr["Barcode"]);
                    newRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    newRow["LastUpdateTime"] = DateTime.Now;
                    newRow["OnlineQuantity"] = ConvertService.ConvertToInt(dr["WebQuantity"]);
                    newRow["UpdateQuantity"] = ConvertService.ConvertToInt(dr["Quantity"]);
                    newRow["WebGoods_Name"] = ConvertService.ConvertToString(dr["WebGoods_Name"]);
                    newRow["WebGoods_No"] = ConvertService.ConvertToString(dr["WebGoods_No"]);
                }
                _dalKS2_StockLog.SaveStockLogAsync(DtTemp);
                #endregion
            }
        }

        /// <summary>
        /// Sends one item and writes one stock-log entity. WEI_XIN_MALL goes through UploadStockVM,
        /// keyed by name and web barcode number; other platforms go through UploadStock, keyed by
        /// barcode. The reply is treated as success only when its code is absent or "0".
        /// </summary>
        private bool UploadStock(string ksCustomer_ID, string barcode, string webGoods_Name, string webGoods_No, string webGoodsNum, string webBarCodeNum, int webQuantity, int quantity)
        {
            Kingshop.Entity.KS2_StockLog _stockLogEntity = new Kingshop.Entity.KS2_StockLog();
            _stockLogEntity.Barcode = barcode;
            _stockLogEntity.FailMessage = "成功";
            _stockLogEntity.IsSuccess = true;
            _stockLogEntity.KSCustomer_ID = ksCustomer_ID;
            _stockLogEntity.LastUpdateTime = DateTime.Now;
            _stockLogEntity.OnlineQuantity = webQuantity;
            _stockLogEntity.SyncType = IsAutoUpdate ? "自动" : "手工";
            // UpdateQuantity is recorded before the clamp below. Example: quantity -2 is logged as
            // -2 but sent as 0.
            _stockLogEntity.UpdateQuantity = quantity;
            _stockLogEntity.WebGoods_Name = webGoods_Name;
            _stockLogEntity.WebGoods_No = webGoods_No;

            string returnMsg = string.Empty;
            string requestJson = string.Empty;
            try
            {
                #region 赋值Json数组

                if (quantity < 0)
                {
                    quantity = 0;
                }

                #endregion

                #region 调用接口：同步商品库存

                if (_ksCustomerEx.PlatformID == Convert.ToInt32(EPlatform.WEI_XIN_MALL))
                {
                    returnMsg = _apiClient.UploadStockVM(webGoods_Name, webBarCodeNum, quantity, out requestJson);
                }
                else returnMsg = _apiClient.UploadStock(barcode, quantity, out requestJson);

                #endregion

                #region 判断是否成功

                JObject jo = JsonConvert.DeserializeObject(returnMsg) as JObject;
                if (jo["code"] != null && jo["code"].ToString() != "0")
                {
                    _stockLogEntity.IsSuccess = false;
                    // The request JSON is attached to the failure message, so the stock log shows
                    // both sides of a refused call.
                    _stockLogEntity.FailMessage = returnMsg + " 请求json:" + requestJson;
                    return false;
                }
                return true;

                #endregion
            }
            catch (Exception ex)
            {
                _stockLogEntity.IsSuccess = false;
                _stockLogEntity.FailMessage = "失败，原因：" + ex.ToString() + Environment.NewLine + " 请求json:" + requestJson;
                return false;
            }
            finally
            {
                #region Kingshop统计平台库存日志

                _dalKS2_StockLog.SaveStockLogAsync(_stockLogEntity);

                #endregion
            }
        }
        /// <summary>
        /// Per-warehouse sync. The method reads stock per online area, drops unchanged rows, groups
        /// rows by OnlineArea_ID and uploads each group in pages of 100 with the address type that
        /// fits the platform. Accepted rows go into dtUploadSucceed with their area for Upload to
        /// write back.
        /// </summary>
        private DataTable UploadChainStock(ref DataTable dtUploadSucceed, ref StringBuilder sb, DataTable dtBarcode)
        {
            DataTable dtDiffBarcode = new DataTable();
            dtDiffBarcode.Columns.Add("WebBarcodeNum");
            dtDiffBarcode.Columns.Add("WebQuantity");
            dtDiffBarcode.Columns.Add("Barcode");
            #region 下载待处理订单

            // Platform 45 refreshes its goods first and only logs a code other than 1 without
            // aborting. All other platforms download related orders, and a negative code aborts
            // the sync by throwing.
            if (_ksCustomerEx.PlatformID == 45)
            {
                #region 下载仓库  天猫国际
                //天猫国际下载线上货品信息 
                IGoods goodsTMCurrency = ApiFactory.NewGoods(_ksCustomerEx);
                ApiResult resultTMCurrency = goodsTMCurrency.Download(dtBarcode);
                if (resultTMCurrency.Code != 1)
                {
                    sb.AppendLine(string.Format("[{0}]天猫国际平台下载线上货品异常, 编码:{1}, {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), resultTMCurrency.Code, resultTMCurrency.Msg));
                }
                #endregion
            }
            else
            {
                #region 下载 待处理订单

                Tool toolApi = new Tool();
                ApiResult result = toolApi.DownloadRelatedOrder(_ksCustomerEx, dtBarcode);
                if (result.Code < 0)
                {
                    throw new Exception("同步库存前订单下载出错，原因：" + result.Msg);
                }

                #endregion
            }
            #endregion


            // The rows must include OnlineArea_ID in addition to the quantity columns. Both count
            // log lines show the total returned, before the unchanged filter runs.
            DataTable dsResult = _dalKS2_StockSync.GetKSStockForChain(_ksCustomerEx.KSCustomer_ID, dtBarcode);  //根据KSCustomer_ID求所有条形码的库存量
            sb.AppendLine(string.Format("[{0}]计算出{1}个SKU的库存", Utils.DateTimeNowString(), dsResult.Rows.Count.ToString()));

            sb.AppendLine(string.Format("[{0}]计算出{1}个需要同步库存的SKU", Utils.DateTimeNowString(), dsResult.Rows.Count.ToString()));

            #region 处理仓库
            // Only platform 20 with the default-stock option switches the non-37/40 platforms from
            // warehouse addressing (type "3") to shop addressing (type "4").
            bool uploadDefaultStock = false;//是否值更新默认库存  Item/UpdateStock接口
            if (_ksCustomerEx.PlatformID == 20 && new Kingshop.Dal.KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.YHD_IsUpdateOnlineStockToDefaultStock))
            {
                uploadDefaultStock = true;
            }
            int comparisonMode = ConvertService.ConvertToInt(new Kingshop.Dal.KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_UploadStockComparisonMode"));//库存比较方式
            sb.AppendLine(string.Format("{0}:同步库存比较方式-{1}", _ksCustomerEx.KSCustomer_ID, comparisonMode));
            int hasDeal = 0;
            //按照仓库分单个调用接口
            var _OnlineArea_IDs = dsResult.AsEnumerable().GroupBy(ds => ConvertService.ConvertToString(ds["OnlineArea_ID"]));
            foreach (var group in _OnlineArea_IDs)
            {
                var _onlineArea_ID = group.Key;
                if (string.IsNullOrEmpty(_onlineArea_ID)) continue;
                List<DataRow> uploadRows = new List<DataRow>();
                foreach (DataRow dr in group.CopyToDataTable().Rows)
                {
                    int quantity = ConvertService.ConvertToInt(dr["Quantity"]);
                    int lastSyncQuantity = ConvertService.ConvertToInt(dr["LastSyncQuantity"]);
                    if (comparisonMode == 1)
                    {
                        lastSyncQuantity = ConvertService.ConvertToInt(dr["WebQuantity"]);
                    }
                    if (quantity < 0)
                    {
                        quantity = 0;
                    }
                    // There is no isAll bypass and no time-step handling here; a row is always
                    // skipped when its clamped quantity equals the compared quantity.
                    if (quantity == lastSyncQuantity)
                    {
                        continue;
                    }

                    uploadRows.Add(dr);
                }

                string jdCang_no = string.Empty;
                string jdShopNo = string.Empty;
                string uploadType = string.Empty;

                // Address choice by platform: 40 sends the area as the shop with type "2", and 37
                // sends it as the warehouse with type "1". Others use shop type "4" with the
                // default-stock option, and warehouse type "3" without it. Example: platform 40
                // with area "S01" sends shopNo "S01", type "2".
                if (_ksCustomerEx.PlatformID == 40)
                {
                    uploadType = "2";
                    jdShopNo = _onlineArea_ID;
                }
                else if (_ksCustomerEx.PlatformID == 37)
                {
                    uploadType = "1";
                    jdCang_no = _onlineArea_ID;
                }
                else
                {
                    if (uploadDefaultStock)
                    {
                        uploadType = "4";
                        jdShopNo = _onlineArea_ID;
                    }
                    else
                    {
                        uploadType = "3";
                        jdCang_no = _onlineArea_ID;
                    }
                }

                //做分页上传操作
                int indexBase = 0;
                const int pageSize = 100;
                while (indexBase * pageSize < uploadRows.Count)
                {
                    var uploadRowsTemp = uploadRows.Skip(indexBase * pageSize).Take(pageSize).ToList();
                    // The whole page succeeds or fails together, so either every row of the page
                    // is added below or none is.
                    bool succeed = UploadMultiStoreStock(uploadRowsTemp, jdCang_no, jdShopNo, uploadType);
                    if (succeed)
                    {
                        foreach (DataRow dr in uploadRowsTemp)
                        {
                            #region 增加一行到需要更新库存表
                            DataRow newRow = dtUploadSucceed.NewRow();
                            newRow["WebBarcodeNum"] = ConvertService.ConvertToString(dr["WebBarcodeNum"]);
                            newRow["WebQuantity"] = ConvertService.ConvertToInt(dr["Quantity"]);
                            newRow["LastSyncQuantity"] = ConvertService.ConvertToInt(dr["Quantity"]);
                            newRow["Barcode"] = ConvertService.ConvertToString(dr["Barcode"]);
                            newRow["OnlineArea_ID"] = ConvertService.ConvertToString(dr["OnlineArea_ID"]);
                            dtUploadSucceed.Rows.Add(newRow);
                            #endregion
                            hasDeal++;
                        }
                    }
                    indexBase++;
                }
            }
            #endregion
            // Failures are counted against the full query result, so unchanged rows and rows in
            // blank-area groups are logged as failures. Example: 10 rows, 4 unchanged and 6 all
            // accepted logs 6 successes and 4 failures.
            sb.AppendLine(string.Format("[{0}]成功{1}个，失败{2}个", Utils.DateTimeNowString(), hasDeal.ToString(), (dsResult.Rows.Count - hasDeal - dtDiffBarcode.Rows.Count).ToString()));
            return dtDiffBarcode;
        }

        /// <summary>
        /// 上架自动上架的资料
        /// </summary>
        /// <param name="dtBarcode"></param>
        private void ItemListing(DataTable dtBarcode)
        {
            try
            {
                // Enum.IsDefined guards the cast, so an unknown platform number skips listing
                // instead of producing an enum value with no attribute.
                if (Enum.IsDefined(typeof(EPlatform), _ksCustomerEx.PlatformID))
                {
                    EPlatform platform = (EPlatform)_ksCustomerEx.PlatformID;
                    CentralParameterAttribute _centralParameterAttribute = platform.GetEnumAttribute<CentralParameterAttribute>();
                    if (_centralParameterAttribute != null && _centralParameterAttribute.IsItemListing)
                    {
                        #region 自动上架商品
                        // The result rows must have WebGoodsNum, Barcode, WebQuantity,
                        // LastSyncQuantity, WebGoods_Name and WebGoods_No. A value that
                        // Convert.ToInt32 cannot read throws, and the catch below then ends the
                        // loop for all remaining rows.
                        DataTable dt = new Torvoza.Kingshop.NewDal.KS2_OnlineGoods().GetWebGoodsNumByBarcode(dtBarcode, _ksCustomerEx.KSCustomer_ID);
                        foreach (DataRow dr in dt.Rows)
                        {
                            if (Convert.ToInt32(dr["LastSyncQuantity"]) > 0)
                            {
                                string info = _apiClient.ItemListing(dr["WebGoodsNum"].ToString());
                                // The reply is parsed into the shape of this template. Only code 0
                                // counts as listed; the raw reply goes into the failure message.
                                var anoymousType = new { code = -500, message = "异常", info = new { message = "" } };
                                anoymousType = UstomConvert.JsonToAnonymousType(info, anoymousType);
                                if (anoymousType.code != 0)
                                {
                                    Kingshop.Entity.KS2_StockLog _stockLogEntity = new Kingshop.Entity.KS2_StockLog();
                                    _stockLogEntity.Barcode = dr["Barcode"].ToString();
                                    _stockLogEntity.FailMessage = "自动上架失败," + info;
                                    _stockLogEntity.IsSuccess = false;
                                    _stockLogEntity.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
                                    _stockLogEntity.LastUpdateTime = DateTime.Now;
                                    _stockLogEntity.OnlineQuantity = Convert.ToInt32(dr["WebQuantity"]);
                                    _stockLogEntity.SyncType = "工具自动同步";
                                    _stockLogEntity.UpdateQuantity = Convert.ToInt32(dr["LastSyncQuantity"]);
                                    _stockLogEntity.WebGoods_Name = dr["WebGoods_Name"].ToString();
                                    _stockLogEntity.WebGoods_No = dr["WebGoods_No"].ToString();
                                    new Kingshop.Dal.KS2_StockLog().SaveStockLog(_stockLogEntity);
                                }
                                else
                                {
                                    Kingshop.Entity.KS2_StockLog _stockLogEntity = new Kingshop.Entity.KS2_StockLog();
                                    _stockLogEntity.Barcode = dr["Barcode"].ToString();
                                    _stockLogEntity.FailMessage = "自动上架成功";
                                    _stockLogEntity.IsSuccess = true;
                                    _stockLogEntity.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
                                    _stockLogEntity.LastUpdateTime = DateTime.Now;
                                    _stockLogEntity.OnlineQuantity = Convert.ToInt32(dr["WebQuantity"]);
                                    _stockLogEntity.SyncType = "工具自动同步";
                                    _stockLogEntity.UpdateQuantity = Convert.ToInt32(dr["LastSyncQuantity"]);
                                    _stockLogEntity.WebGoods_Name = dr["WebGoods_Name"].ToString();
                                    _stockLogEntity.WebGoods_No = dr["WebGoods_No"].ToString();
                                    new Kingshop.Dal.KS2_StockLog().SaveStockLog(_stockLogEntity);
                                    // The local status changes to "onsale" only after the platform
                                    // reports code 0, and after the success log has been saved.
                                    new Torvoza.Kingshop.NewDal.KS2_OnlineGoods().UpdateGoodsStatusByWebGoodsNum(dr["WebGoodsNum"].ToString(), _ksCustomerEx.KSCustomer_ID, "onsale");
                                }
                            }
                        }
                        #endregion
                    }
                }
            }
            catch (SqlMsgException sex)
            {
                // A SqlMsgException is logged together with its SQL text. All other exceptions are
                // logged on their own, and neither kind leaves this method.
                Log.SaveLog("线上库存同步-自动上架", sex, sex.sql);
            }
            catch (Exception ex)
            {
                Log.SaveLog("线上库存同步-自动上架", ex);
            }
        }
    }
}
