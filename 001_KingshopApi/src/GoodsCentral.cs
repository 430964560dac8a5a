/*
 * Downloads a customer's goods from a third-party sales platform through ApiClient and stores them
 * in the online-goods tables through the KS2_OnlineGoods data layer. Download reads the customer's
 * platform ID and option switches, then picks one path: per-warehouse multi-point download,
 * independent-stock download per shop, a store-type download, a per-store download that can run on
 * the thread pool, a download by item group, or a single whole-shop download. Each path gets an
 * item count, then the item list, from ApiClient. SetOnlineGoodsTable turns the items into rows,
 * and one of the DAL save methods stores them. The outcome goes back in ApiResult, with Code 1 for
 * success and -1 plus a message otherwise. In special incremental mode, Download reads the last
 * download time from the options store and writes it back after a successful run.
 */
using CommonExtend;
using Kingshop.Api.Central;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Torvoza.Kingshop.Commons;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace Kingshop.Api
{
    /// <summary>
    /// Serves one customer, fixed at construction. Every method reads that customer's platform ID,
    /// platform code and option values, and all of them use the same API client and DAL instance.
    /// </summary>
    public class GoodsCentral : IGoods
    {
        /// <summary>
        /// PlatformID, PlatformCode and KSCustomer_ID on this record choose the branches below and
        /// key every option lookup and save.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Built from the same customer record in the constructor. Every remote call for goods,
        /// counts and groups goes through it.
        /// </summary>
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Supplies the empty table shapes and the save methods. One instance is shared by all
        /// paths, including the store jobs that can run on pool threads.
        /// </summary>
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        public GoodsCentral(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// Returns Code 1 when a path saved rows, or when special incremental mode finished without
        /// a store error; otherwise Code is -1 with a message. Exceptions from any branch are
        /// caught below and become -1 with the exception text. A null dtBarcode makes the last
        /// boolean given to most save calls true; a non-null table makes it false.
        /// </summary>
        public ApiResult Download(DataTable dtBarcode)
        {
            var apiResult = new ApiResult();
            bool flag = false;//是否门店线上店开启分组商品标记
            bool flag1 = false;//是否开启多点线上店开启分组商品标记标记
            bool flag2 = false;//是否多点独立库存模式
            // Set only in special mode when a last download time is stored. It then narrows the
            // date window, and on the whole-shop and per-store paths it makes the save flag false.
            bool isIncrement = false; //增量更新
            bool isSpecialMode = false; // 拍拍支持增量更新的特殊模式 - 拍拍官方建议的下载增量(比如半小时, 如果任务刷新间隔为10分钟, 那么增量设置为40分钟, 确保下载的可靠性)
            // Captured before any request, so the window end and the stored last download time are
            // the same instant. Changes made while the download runs fall into the next window.
            DateTime systemTime = DateTime.Now; // 系统当前时间
            // When these stay null, GetOnlineGoods replaces them with DateTime.MinValue and
            // DateTime.MaxValue, so a full download asks for the widest possible range.
            DateTime? updateDateStart = null;
            DateTime? updateDateEnd = null;

            // 拍拍
            if (_ksCustomerEx.PlatformID == 36 ||
                (_ksCustomerEx.PlatformID == 18 && new KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.IsSupportIncrement)))
            {
                // Only the option value "1" turns on special mode. This block runs for platform 36
                // in every case, and for platform 18 only when IsSupportIncrement is on.
                var onlineGoodsDownloadMode = new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_OnlineGoodsDownloadMode");
                if (onlineGoodsDownloadMode == "1")
                {
                    isSpecialMode = true;
                    // A blank value means the first special-mode run is a full download with null
                    // dates, and the time saved at its end makes the next run incremental.
                    // Example: stored 10:00 and now 10:40 gives a 10:00–10:40 window.
                    var lastDownTime = new KS2_Options().GetOptionsData(_ksCustomerEx.KSCustomer_ID, "KS2_LastDownOnlineGoodsTime");
                    if (!string.IsNullOrWhiteSpace(lastDownTime))
                    {
                        isIncrement = true;
                        updateDateStart = lastDownTime.ConvertToDateTime();
                        updateDateEnd = systemTime;
                    }
                }
            }

            // For the Youzan platform, flag1 follows IsAccess. flag needs both IsSupportIncrement
            // and IsAccess. Only when that pair fails does IsSupportMultiPoint set flag2.
            if (_ksCustomerEx.PlatformID == (int)EPlatform.Youzan) //若是是有赞抓取门店商品标记
            {
                if (new KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.IsAccess))
                {
                    flag1 = true;
                }
                if (new KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.IsSupportIncrement) && flag1)
                {
                    flag = true;
                }
                else if (new KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.IsSupportMultiPoint))
                {
                    flag2 = true;
                }
            }

            // For platform 18, IsSupportIncrement alone sets flag. Unless flag2 is also set, that
            // sends the customer to the per-store branch at the end of the chain below.
            if (_ksCustomerEx.PlatformID == 18)
            {
                if (new KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.IsSupportIncrement))
                {
                    flag = true;
                }
            }

            // 供应独立库存 -->从多点常规模式下载
            // 跨越独立库存 -->从线上店常规模式下载
            if (_ksCustomerEx.PlatformID == 45)
            {
                // Platform 45 takes the multi-point branch whatever its options say, because flag2
                // is tested first below.
                flag2 = true;
            }

            // The branches are tested in order: flag2, platform 40, platform 37 with its option,
            // then !flag. A customer matching none of these reaches the per-store branch.
            try
            {
                //多点支持下载增量
                if (flag2)
                {
                    // When this third-party option is off and flag1 is on, the independent-stock
                    // download handles everything, and its own result is returned without running
                    // the warehouse loop.
                    var mergeChain = new KS2_Options().GetThirdPlatformOptionsData(_ksCustomerEx.KSCustomer_ID, "IsYouzanFusionCabin").ConvertToBool();
                    if (!mergeChain && flag1)
                    {
                        return this.DownChainIndependentStockGoods(dtBarcode);
                    }

                    // Counts rows saved over all warehouses. It is used only to detect a run that
                    // saved nothing.
                    var total = 0;

                    //是否开启使用新版有赞搜索API 测试中
                    bool isAccess = new KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.IsYouzanAccess);
                    // One download per warehouse row. Rows with a blank WarehouseNo are skipped.
                    DataTable dtStore = new KS2_Customer().GetKS2_RetailChainWarehouseByksCustomerID(_ksCustomerEx.KSCustomer_ID);
                    foreach (DataRow drStore in dtStore.Rows)
                    {
                        var onlineChannelID = drStore["WarehouseNo"].ConvertToString();
                        if (string.IsNullOrWhiteSpace(onlineChannelID))
                            continue;

                        DataTable dtOnlineGoods = null;
                        // The group-based search can set apiResult to -1 when the group lookup
                        // fails, but the loop still continues. A later warehouse that saves rows
                        // sets Code back to 1.
                        if (isAccess)
                        {
                            //使用新版有赞搜索API 测试中 
                            dtOnlineGoods = GetYouZanChainOnlineGoodsByNewSearchApi(onlineChannelID, ref apiResult);
                        }
                        else
                        {
                            // Type 2 with a channel ID: for platform code "youzan" this is a
                            // count-then-list search with type 2. Other platform codes take the
                            // dated multi-point branch of GetOnlineGoods, where type is not passed
                            // on.
                            dtOnlineGoods = GetOnlineGoods(dtBarcode, onlineChannelID, 2);
                        }

                        if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                        {
                            //保存线上商品表（多点支持下载增量）
                            _dalKS2_OnlineGoods.SaveMultiPointOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, (dtBarcode == null ? true : false));
                            apiResult.Code = 1;
                            total = total + dtOnlineGoods.Rows.Count;
                        }
                    }
                    // Overrides any earlier Code, including a 1 from nothing or a -1 left by a
                    // failed group lookup, whenever no warehouse saved a row.
                    if (total <= 0)
                    {
                        apiResult.Code = -1;
                        apiResult.Msg = "未下载到任何商品信息";
                    }
                }
                else if (_ksCustomerEx.PlatformID == 40)
                {
                    // At least one KS2_RetailChainWarehouse row must exist, but goods are then
                    // fetched without a channel ID. They go through the whole-shop branch of
                    // GetOnlineGoods, where platform 40 uses a fixed count, and are saved as store
                    // goods.
                    var drWarehouse = Kingshop.Dal.FgsCommon.GetCustomTableColumns("KS2_RetailChainWarehouse", "KSCustomer_ID", _ksCustomerEx.KSCustomer_ID, "WarehouseNo").Tables[0];
                    if (drWarehouse.Rows.Count > 0)
                    {
                        var dtOnlineGoods = GetOnlineGoods(dtBarcode);
                        if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                        {
                            //保存线上商品表（门店类型）
                            _dalKS2_OnlineGoods.SaveStoreOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, (dtBarcode == null ? true : false));
                            apiResult.Code = 1;
                        }
                        else
                        {
                            apiResult.Code = -1;
                            apiResult.Msg = "未下载到任何商品信息";
                        }
                    }
                    else
                    {
                        apiResult.Code = -1;
                        apiResult.Msg = "未找到任何门店信息";
                    }
                }
                else if (_ksCustomerEx.PlatformID == 37 && new KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.IsSupporterSina))
                {
                    // 新浪 --> 多点模式
                    var total = 0;
                    // Platform 37 with its option loops over the same warehouse list. It calls the
                    // seven-argument overload with an empty shop number, type "1" and no date
                    // range.
                    DataTable dtShop = new KS2_Customer().GetKS2_RetailChainWarehouseByksCustomerID(_ksCustomerEx.KSCustomer_ID);
                    foreach (DataRow drShop in dtShop.Rows)
                    {
                        var onlineChannelID = drShop["WarehouseNo"].ConvertToString();
                        if (string.IsNullOrWhiteSpace(onlineChannelID))
                            continue;
                

                        // A non-empty warehouse number makes that overload return the multi-point
                        // table shape and tag every row with this warehouse number.
                        var dtOnlineGoods = this.GetOnlineGoods(dtBarcode, onlineChannelID, string.Empty, "1",
                            null, null, null);
                        if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                        {
                            //保存线上商品表（多点支持下载增量）
                            _dalKS2_OnlineGoods.SaveMultiPointOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, (dtBarcode == null ? true : false));
                            apiResult.Code = 1;
                            total = total + dtOnlineGoods.Rows.Count;
                        }
                    }
                    if (total <= 0)
                    {
                        apiResult.Code = -1;
                        apiResult.Msg = "未下载到任何商品信息";
                    }
                }
                else if (!flag)
                {
                    // The group-based path returns its own result, which becomes apiResult; a Code
                    // still 0 afterwards is turned into -1 by the check below.
                    if (_ksCustomerEx.PlatformID == (int)EPlatform.Youzan && new KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.IsSupporterYouZanByGroup))
                    {
                        //无门店有赞店 按分组获取商品
                        apiResult = GetOnlineGoodsByGroupId(0, dtBarcode);
                    }
                    else
                    {
                        // Whole-shop download. The dates are non-null only in special mode after a
                        // previous run, so every other run asks for the unbounded range.
                        var dtOnlineGoods = GetOnlineGoods(dtBarcode, null, 1, null, updateDateStart, updateDateEnd);
                        // GetOnlineGoods returns its empty table, not null, when the count is 0,
                        // so only the row count is checked here.
                        if (dtOnlineGoods.Rows.Count > 0)
                        {
                            //保存线上商品表
                            _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, (_ksCustomerEx.PlatformID == 38 || isIncrement || dtBarcode != null) ? false : true);
                            apiResult.Code = 1;
                        }

                        //保存最后下载商品时间
                        if (isSpecialMode)
                        {
                            // Special mode reports success even with zero rows, so an incremental
                            // window with no changes is not a failure. The time is saved only
                            // after the save call returns, so an exception leaves the old start
                            // time in place for the next run.
                            apiResult.Code = 1;
                            new KS2_Options().SaveOptionsData(this._ksCustomerEx.KSCustomer_ID, "KS2_LastDownOnlineGoodsTime", systemTime.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                    }

                    if (apiResult.Code == 0)
                    {
                        apiResult.Code = -1;
                        apiResult.Msg = "未下载到任何商品信息";
                    }
                }
                else
                {
                    //有赞门店店
                    var total = 0;
                    // Stores come from the store info table and are keyed by StoreID, unlike the
                    // warehouse-based branches above.
                    DataTable dtShop = new KS2_Customer().GetKS2_StoreInfoByksCustomerID(_ksCustomerEx.KSCustomer_ID);
                    Log.SaveLog("线上商品下载", $"获取到{dtShop.Rows.Count}个门店数据");

                    // When this option is on, each store becomes a queued work item instead of
                    // running in the loop itself.
                    var multiThreading = new KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.IsMultiThreadingLoadGoods);
                    List<ManualResetEvent> eventList = null;
                    if (multiThreading)
                    {
                        Log.SaveLog("线上商品下载", "开启多线程下载门店货品数据");
                        Common.SetThreadPoolConfig(1, 1, 10, 10);
                        eventList = new List<ManualResetEvent>();
                    }

                    // Set by any store that fails, whether the failure happens in the loop or in a
                    // worker. It decides only whether special mode counts the run as a success and
                    // saves the time.
                    bool isHasError = false;
                    foreach (DataRow drShop in dtShop.Rows)
                    {
                        var shopid = drShop["StoreID"].ConvertToString();
                        if (string.IsNullOrEmpty(shopid)) continue;

                        // Platform 18 downloads only stores whose StoreStatus is 1. Other stores
                        // are logged and skipped.
                        if (_ksCustomerEx.PlatformID == 18)
                        {
                            if (drShop["StoreStatus"].ConvertToInt() != 1)
                            {
                                Log.SaveLog("线上商品下载", $"{shopid}门店已停用，跳过下载");
                                continue;
                            }
                        }

                        if (multiThreading)
                        {
                            // The loop sleeps before queuing each store, so queuing alone takes at
                            // least 5 seconds per store. For example, 12 stores take 60 seconds
                            // before the wait below starts.
                            Thread.Sleep(5000);
                            // shopid is declared inside the loop body, so each job captures its
                            // own store. dtBarcode, apiResult, total and isHasError are shared by
                            // all jobs, and the jobs write to them.
                            Action<object> taskAction = (obj) =>
                            {
                                try
                                {
                                    DownMultiPointGoodsSync(dtBarcode, apiResult, shopid,
                                         ref total, updateDateStart, updateDateEnd, isIncrement);
                                }
                                catch
                                {
                                    isHasError = true;
                                }
                            };
                            // eventList is handed over by reference, and the wait loop below
                            // blocks on whatever events it holds once queuing ends.
                            Common.ThreadPoolQueueUserWorkItem(taskAction, ref eventList);
                        }
                        else
                        {
                            try
                            {
                                // On the sequential path, a failing store only sets isHasError,
                                // and the loop moves on to the next store.
                                DownMultiPointGoodsSync(dtBarcode, apiResult, shopid, ref total, updateDateStart, updateDateEnd, isIncrement);
                            }
                            catch
                            {
                                isHasError = true;
                            }
                        }
                    }
                    // Blocks until every queued job has signalled. Without this wait, the
                    // special-mode check and the total check would read values that workers are
                    // still writing.
                    if (multiThreading && eventList?.Count > 0)
                    {
                        foreach (var mre in eventList)
                        {
                            // 当收到信号时此线程将继续
                            mre.WaitOne();
                        }
                    }

                    // 有赞门店店-使用增量下载
                    if (isSpecialMode)
                    {
                        // With no store failing, total is forced to 1. An incremental run where
                        // nothing changed therefore still reports success. The last download time
                        // moves on only then, so a failed store's window is fetched again.
                        if (!isHasError)
                        {
                            // 设置成1, 表示下载成功
                            total = 1;

                            //保存最后下载商品时间
                            new KS2_Options().SaveOptionsData(this._ksCustomerEx.KSCustomer_ID, "KS2_LastDownOnlineGoodsTime", systemTime.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                    }

                    // total is the sum of rows saved across stores, or 1 after a special-mode run
                    // with no store error.
                    if (total <= 0)
                    {
                        apiResult.Code = -1;
                        apiResult.Msg = "未下载到任何商品信息";
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers only exceptions from outside the per-store calls. Per-store failures are
                // caught in the loop and do not reach this block.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                Log.SaveLog("线上商品下载", ex);
            }
            return apiResult;
        }

        /// <summary>
        /// Downloads one store with channel type 1 and the date window, saves the rows as
        /// multi-point goods, adds their count to total and sets Code to 1. Errors are logged and
        /// then thrown again, so the caller marks isHasError. The save flag is false for
        /// incremental or barcode-limited runs.
        /// </summary>
        private void DownMultiPointGoodsSync(DataTable dtBarcode, ApiResult apiResult, string shopid,
             ref int total, DateTime? updateDateStart, DateTime? updateDateEnd, bool isIncrement)
        {
            try
            {
                Log.SaveLog("线上商品下载", "开始获取" + shopid + "门店货品数据");
                // With a channel ID and platform code "youzan", type 1 fetches the list without
                // the dates. Other platform codes do a dated count and then a dated list.
                var dtOnlineGoods = GetOnlineGoods(dtBarcode, shopid, 1, null, updateDateStart, updateDateEnd);
                Log.SaveLog("线上商品下载", $"已获取{shopid}门店{dtOnlineGoods.Rows.Count}条货品数据");

                if (dtOnlineGoods.Rows.Count > 0)
                {
                    Log.SaveLog("线上商品下载", "开始保存" + shopid + "门店货品数据");
                    //保存线上商品表
                    _dalKS2_OnlineGoods.SaveMultiPointOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, (isIncrement || dtBarcode != null) ? false : true);
                    Log.SaveLog("线上商品下载", "结束保存" + shopid + "门店货品数据");

                    apiResult.Code = 1;
                    // total is a ref parameter, so the caller's variable grows by this store's row
                    // count.
                    total = total + dtOnlineGoods.Rows.Count;
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("线上商品下载", ex);

                // 抛出异常, 以便触发失败
                throw ex;
            }
        }

        /// <summary>
        /// 获取有赞 隔离且齐套库存的商品信息
        /// </summary>
        /// <returns></returns>
        private DataTable GetYouZanChainOnlineGoodsByNewSearchApi(string onlineChannelID, ref ApiResult apiResult)
        {
            // Stays null when the group lookup fails or no group returns rows, which is why
            // callers check for null before using the table.
            DataTable dtOnlineGoods = null;
            try
            {
                // Asks for the sorted group list (true). GetOnlineGoodsByGroupId asks for the
                // unsorted one.
                var tags = GetYouzanItemGroup(true, ref apiResult);

                // A failed lookup has already set Code -1 and a message on the caller's result, so
                // the method returns null at once.
                if (apiResult.Code < 0)
                {
                    return dtOnlineGoods;
                }
                //获取中台返回的分组信息
                foreach (var item in tags.data.tags)
                {
                    // Groups with no items are skipped. Each remaining group is searched on its
                    // own, with a single groupId filter and type 2.
                    if (item.item_num > 0)
                    {
                        List<DynamicData> searchData = new List<DynamicData>();
                        searchData.Add(new DynamicData { id = "groupId", value = new string[] { item.id.ToString() } });

                        DataTable dtItem = null;
                        dtItem = GetOnlineGoods(null, onlineChannelID, 2, searchData);
                        if (dtItem != null && dtItem.Rows.Count > 0)
                        {
                            // The first non-empty table becomes the result, and later ones are
                            // added with DataTable.Merge. Merge matches rows on the primary key if
                            // the table has one; otherwise it appends them.
                            if (dtOnlineGoods == null)
                                dtOnlineGoods = dtItem;
                            else
                            {
                                dtOnlineGoods.Merge(dtItem);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception sets Code -1, but whatever was merged before it is still returned
                // to the caller.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                Log.SaveLog("线上商品下载", ex);
            }
            return dtOnlineGoods;
        }

        /// <summary>
        /// 获取三方线上商品
        /// 默认获取多点商品
        /// </summary>
        /// <param name="dtBarcode">不为null时可获取指定sku信息</param>
        /// <param name="onlineChannelID">线上渠道，除智团外，均需提供ID</param>
        /// <returns></returns>
        private DataTable GetOnlineGoods(DataTable dtBarcode, string onlineChannelID = null, int type = 1, List<DynamicData> searchData = null, DateTime? updateDateStart = null, DateTime? updateDateEnd = null)
        {
            // Null bounds become DateTime.MinValue and DateTime.MaxValue, so ApiClient always
            // receives a concrete range.
            if (!updateDateStart.HasValue)
            {
                updateDateStart = DateTime.MinValue;
            }
            if (!updateDateEnd.HasValue)
            {
                updateDateEnd = DateTime.MaxValue;
            }

            // 返回的数据结构
            DataTable dtOnlineGoods;

            int count;
            List<GoodsDataItem> itemList;
            // Without a channel ID the whole-shop table shape is used. With one, the multi-point
            // shape is used and the rows are tagged with the channel.
            if (string.IsNullOrEmpty(onlineChannelID))
            {
                #region 支持多时间段更新的商品信息
                dtOnlineGoods = this._dalKS2_OnlineGoods.GetOnlineGoodsEmpty();
                if (this._ksCustomerEx.PlatformID == 36)
                {
                    // Platform 36 rows without a channel may have multiTimeStocksData written into
                    // them by SetOnlineGoodsTable. Setting a column that does not exist would
                    // throw, so the column is added here.
                    if (!dtOnlineGoods.Columns.Contains("multiTimeStocksData"))
                        dtOnlineGoods.Columns.Add("multiTimeStocksData");
                }

                if (this._ksCustomerEx.PlatformID == 40)
                {
                  // Platform 40 skips the count request and asks for a list of 99999.
                  count = 99999;
                }
                else
                {
                    count = this._apiClient.GetGoodsCount(searchData,
                        updateDateStart.Value,
                        updateDateEnd.Value);
                }

                // A zero count returns the empty table without requesting the list.
                if (count == 0)
                {
                    return dtOnlineGoods;
                }

                itemList = this._apiClient.GetGoodsList(count,
                    searchData,
                    updateDateStart.Value,
                    updateDateEnd.Value);
                #endregion
            }
            else
            { 
                dtOnlineGoods = this._dalKS2_OnlineGoods.GetMultiPointOnlineGoodsEmpty();
                // This branch tests the platform code string, while the rest of the class tests
                // numeric platform IDs.
                if (_ksCustomerEx.PlatformCode == "youzan")
                {
                    #region 使用新版有赞搜索API
                    if (type == 2) //type=1正常版 =2有赞使用新版搜索
                    {
                        // The type 2 search takes the search filters but no date range.
                        count = this._apiClient.GetGoodsCount(onlineChannelID, type, searchData);
                        if (count == 0)
                        {
                            return dtOnlineGoods;
                        }

                        itemList = this._apiClient.GetGoodsList(count, onlineChannelID, type, searchData);
                    }
                    else
                    {
                        // Type 1 skips the count request and passes 1 as the count, with no
                        // filters and no dates, so a date window from special mode does not reach
                        // this call.
                        itemList = this._apiClient.GetGoodsList(1, onlineChannelID, 1);
                    }
                    #endregion
                }
                else
                {
                    // 多点增量下载
                    count = this._apiClient.GetGoodsCount(onlineChannelID, 1, null,
                        updateDateStart.Value, updateDateEnd.Value);

                    if (count == 0)
                    {
                        return dtOnlineGoods;
                    }

                    itemList = this._apiClient.GetGoodsList(count, onlineChannelID, 1, null,
                        updateDateStart.Value, updateDateEnd.Value);
                }
            }
            // Rows are tagged with the channel ID. For a whole-shop download it is null, so no
            // area ID is set.
            SetOnlineGoodsTable(onlineChannelID, dtOnlineGoods, itemList);
            return dtOnlineGoods;
        }

        /// <summary>
        /// 获取三方线上商品
        /// 默认获取线上店商品
        /// </summary>
        /// <param name="dtBarcode">不为null时可获取指定sku信息</param>
        /// <param name="warehouseNo">仓储Id</param>
        /// <param name="shopNo">门店Id</param>
        /// <param name="type">商品类型1:线上商品，2线下商品</param>
        /// <returns></returns>
        private DataTable GetOnlineGoods(DataTable dtBarcode, string warehouseNo, string shopNo, string type, List<DynamicData> searchData, DateTime? updateDateStart = null, DateTime? updateDateEnd = null)
        {
            // Same defaults as the other overload: missing bounds become the widest range.
            if (!updateDateStart.HasValue)
            {
                updateDateStart = DateTime.MinValue;
            }
            if (!updateDateEnd.HasValue)
            {
                updateDateEnd = DateTime.MaxValue;
            }

            // 返回的数据结构
            var dtOnlineGoods = string.IsNullOrEmpty(warehouseNo) && string.IsNullOrEmpty(shopNo) ? this._dalKS2_OnlineGoods.GetOnlineGoodsEmpty() : this._dalKS2_OnlineGoods.GetMultiPointOnlineGoodsEmpty();

            // Platform 40 uses the fixed count of 99999 here as well. Any other platform gets a
            // real count, and 0 stops the method before the list request.
            var count = this._ksCustomerEx.PlatformID == 40 ? 99999 : this._apiClient.GetGoodsCount(warehouseNo, shopNo, type, searchData, updateDateStart.Value, updateDateEnd.Value);
            if (count == 0)
            {
                return dtOnlineGoods;
            }

            var itemList = this._apiClient.GetGoodsList(count, warehouseNo, shopNo, type, searchData, updateDateStart.Value, updateDateEnd.Value);

            // Rows are tagged with the warehouse number, or with the shop number when the
            // warehouse is blank. For example, warehouse "" and shop "S1" give "S1".
            SetOnlineGoodsTable(string.IsNullOrWhiteSpace(warehouseNo) ? shopNo : warehouseNo, dtOnlineGoods, itemList);
            return dtOnlineGoods;
        }

        //设置线上商品表
        private void SetOnlineGoodsTable(string onlineChannelID, DataTable dtOnlineGoods, List<GoodsDataItem> itemList)
        {
            // Collects the goods numbers of items that lack an external goods number or SKU. They
            // are logged once, as one comma-joined line, after the loop.
            var noSkuGoodsNo = new List<string>();
            foreach (var sku in itemList)
            {
                if (string.IsNullOrWhiteSpace(sku.extGoodsNo) || string.IsNullOrWhiteSpace(sku.extSku))
                {
                    noSkuGoodsNo.Add(sku.goodsNo);
                    continue;
                }
                #region 重复数据去重--增量上传相同商品下载到重复的数据去重

                // Removes any row already holding the same WebGoodsNum and WebBarcodeNum before
                // the new row is added, so when an item appears twice in the list the later copy
                // wins. For example, two items both keyed A/1 leave one row with the second item's
                // data.
                foreach (var row in
                    dtOnlineGoods.AsEnumerable().Where(a => a["WebGoodsNum"].ToString() == sku.extGoodsNo && a["WebBarcodeNum"].ToString() == sku.extSku).ToArray())
                {
                    dtOnlineGoods.Rows.Remove(row);
                }

                #endregion
                DataRow dr = dtOnlineGoods.NewRow();
                dr["KSCustomer_ID"] =this._ksCustomerEx.KSCustomer_ID;
                dr["Barcode"] = sku.sku; //国标码
                dr["WebGoods_No"] = sku.goodsNo; //线上商品编号
                dr["WebGoods_Name"] = sku.title; //商品名称
                // The weight is converted to an integer before storing.
                dr["Heavy"] = Torvoza.Core.ConvertService.ConvertToInt(sku.heavy); //商品重量 g
                dr["WebGoodsNum"] = sku.extGoodsNo; //线上条码编号
                dr["WebBarcodeNum"] = sku.extSku; //线上商品sku编号，用于库存同步速度性能优化

                // A null stock quantity is stored as 0.
                dr["WebQuantity"] = sku.stockQuantity.GetValueOrDefault(0); //库存

                // Because this is an else-if, a platform 36 row with a channel ID gets neither
                // skuType nor multiTimeStocksData.
                if (!string.IsNullOrEmpty(onlineChannelID))
                {
                    dr["OnlineArea_ID"] = onlineChannelID;
                }
                else if (_ksCustomerEx.PlatformID == 36)
                {
                    dr["skuType"] = CommonExtend.ConvertService.ConvertToInt(sku.skuType);
                    if (sku.multiTimeStocksData != null && sku.multiTimeStocksData.Count > 0)
                    {
                        dr["multiTimeStocksData"] = JsonConvert.SerializeObject(sku.multiTimeStocksData);
                    }
                }

                // Platform 38 rows always store "onsale", whatever status the platform sent.
                dr["GoodsStatus"] = this._ksCustomerEx.PlatformID == 38 ? "onsale" : sku.status; //商品状态

                // A null list time is written as DBNull.Value.
                if (sku.listTime == null)
                {
                    dr["ListTime"] = DBNull.Value;
                }
                else
                {
                    dr["ListTime"] = sku.listTime;
                }

                // 唯品会的拍卖产品 - 批号(biddingNo)、拍卖标签(biddingNo)
                if (_ksCustomerEx.PlatformID == 38)
                {
                    dr["biddingNo"] = sku.biddingNo;
                    dr["biddingType"] = sku.biddingType;
                }
                // Computed from the status the platform sent, even for platform 38. It is true for
                // every value except "onsale", null included.
                dr["CanAutoOnSale"] = sku.status != "onsale";
                // A null price leaves the column at its default.
                if (sku.price.HasValue)
                {
                    dr["Price"] = sku.price;
                }
                dtOnlineGoods.Rows.Add(dr);
            }
            if (noSkuGoodsNo.Count > 0)
            {
                Log.SaveLog("线上商品下载", string.Join(",", noSkuGoodsNo) + "商品无线上SKU，跳过");
            }
        }

        //获取商品信息按分组
        private ApiResult GetOnlineGoodsByGroupId(int goodsType, DataTable dtBarcode)
        {
            // A fresh result, separate from the caller's. Download uses it to replace its own
            // apiResult.
            ApiResult apiResult = new ApiResult();
            try
            {
                // Asks for the unsorted group list.
                var tags = GetYouzanItemGroup(false, ref apiResult);

                // Code is negative only when the group lookup set -1. In that case nothing is
                // fetched, and the lookup's message is returned.
                if (apiResult.Code >= 0)
                {
                    //获取中台返回的分组信息
                    DataTable dtOnlineGoods = null;
                    foreach (var item in tags.data.tags)
                    {
                        // Only groups that have items and whose type is 0 or 1 are searched.
                        if (item.item_num > 0 && new[] { 0, 1 }.Contains((int)item.type))
                        {
                            List<DynamicData> searchData = new List<DynamicData>();
                            searchData.Add(new DynamicData { id = "groupId", value = new string[] { item.id.ToString() } });
                            // The group's item count is sent as a second search filter next to the
                            // group ID.
                            searchData.Add(new DynamicData { id = "item_num", value = new string[] { item.item_num.ToString() } });

                            DataTable dtItem = null;
                            // Only goodsType 0 fetches anything. Any other value leaves dtItem
                            // null, so no rows are collected.
                            if (goodsType == 0)
                            {
                                dtItem = GetOnlineGoods(dtBarcode, null, 1, searchData);
                            }

                            if (dtItem != null && dtItem.Rows.Count > 0)
                            {
                                if (dtOnlineGoods == null)
                                {
                                    dtOnlineGoods = dtItem;
                                }
                                else
                                    dtOnlineGoods.Merge(dtItem);
                            }
                        }
                    }

                    // When no group gave rows, Code keeps its starting value and is not set to 1.
                    // Download then turns a 0 into -1 with its own message.
                    if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                    {
                        if (goodsType == 0)
                        {
                            //保存线上商品表
                            _dalKS2_OnlineGoods.SaveOnlineGoods(_ksCustomerEx.KSCustomer_ID, dtOnlineGoods, dtBarcode == null ? true : false);
                        }
                        apiResult.Code = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                Log.SaveLog("线上商品下载", ex);
            }
            return apiResult;
        }

        /// <summary>
        /// 首先获取有赞分组信息
        /// </summary>
        /// <returns></returns>
        private dynamic GetYouzanItemGroup(bool is_sort, ref ApiResult apiResult)
        {
            // Returns a dynamic object shaped by the anonymous templates below. On failure it
            // returns the template, whose single group has item_num 0, and sets Code -1 on the
            // caller's result.
            var jsonTags = string.Empty;
            Boolean flagTags = false;
            // The outer template matches a response whose data array carries a JSON string in
            // outParam. The second template parses that string into groups with a type, a long ID
            // and an item count.
            var logicResultTags = new { code = -500, msg = "异常", data = new[] { new { outParam = "" } } };
            var tags = new { code = -500, data = new { tags = new[] { new { type = 0, id = 0L, item_num = 0 } } } };
            try
            {
                jsonTags = _apiClient.GetYouzanItemCategoriesTags(is_sort);
                logicResultTags = jsonTags.JsonToAnonymousType(logicResultTags);

                // Each level is checked for null or emptiness before outParam is used, so a short
                // or malformed response leads to the failure branch and not to an exception.
                if (logicResultTags != null && logicResultTags.data != null && logicResultTags.data.Length > 0 && logicResultTags.data[0] != null && !string.IsNullOrWhiteSpace(logicResultTags.data[0].outParam))
                {
                    tags = logicResultTags.data[0].outParam.JsonToAnonymousType(tags);

                    // Success needs at least one group. An empty tags array counts as a failure.
                    if (tags != null && tags.data != null && tags.data.tags != null && tags.data.tags.Length > 0)
                    {
                        flagTags = true;
                    }
                }
                // On failure the raw response text is logged with the customer ID, and the
                // caller's result is set to -1.
                if (!flagTags)
                {
                    Log.SaveLog("线上商品下载-下载分组信息", _ksCustomerEx.KSCustomer_ID + "未下载到任何分组信息;中台返回信息：" + jsonTags);
                    apiResult.Code = -1;
                    apiResult.Msg = "未下载到任何分组信息";

                }
            }
            catch (Exception ex)
            {
                // Parse or request errors also set -1 and are logged together with whatever
                // response text was received.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                Log.SaveLog("线上商品下载-下载分组信息", ex, jsonTags);
            }
            return tags;
        }

        /// <summary>
        /// 供应独立库存模式下载
        /// </summary>
        /// <returns></returns>
        private ApiResult DownChainIndependentStockGoods(DataTable dtBarcode)
        {
            // Runs once per distinct ShopNo in KS2_RetailChainShop. Download returns this result
            // directly, so its Code and message are final.
            ApiResult result = new ApiResult();
            var total = 0;

            // 商品返回的数据结构
            var dtOnlineGoodsEmpty = this._dalKS2_OnlineGoods.GetMultiPointOnlineGoodsEmpty();

            DataTable dtShop = Kingshop.Dal.FgsCommon.GetCustomTableColumns("KS2_RetailChainShop", "KSCustomer_ID", this._ksCustomerEx.KSCustomer_ID, "DISTINCT ShopNo").Tables[0];
            foreach (DataRow drShop in dtShop.Rows)
            {
                var shopNo = drShop["ShopNo"].ConvertToString();
                if (string.IsNullOrWhiteSpace(shopNo))
                    continue;

                var dtOnlineGoods = dtOnlineGoodsEmpty.Copy();

                // Gets the full list for one shop, with no count request and no date window.
                var itemList = this._apiClient.GetGoodsListByChainIndependentStock(shopNo);
                this.SetOnlineGoodsTable(shopNo, dtOnlineGoods, itemList);
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
                    //保存线上商品表（多点支持下载增量）
                    this._dalKS2_OnlineGoods.SaveMultiPointOnlineGoods(this._ksCustomerEx.KSCustomer_ID, dtOnlineGoods, (dtBarcode == null ? true : false));
                    result.Code = 1;
                    total = total + dtOnlineGoods.Rows.Count;
                }
            }

            // Reports failure only when no shop saved a row. One successful shop is enough for
            // Code 1, even if others returned nothing.
            if (total <= 0)
            {
                result.Code = -1;
                result.Msg = "未下载到任何商品信息";
            }

            return result;
        }


    }
}
