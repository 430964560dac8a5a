/*
 * Pulls refund records for one shop from the central platform API and writes them into the local
 * online-refund table through the KS2_OnlineRefund data layer. Download and DownloadRefundStatus
 * split a look-back period into time windows chosen by the shop's PlatformID. They call a private
 * fetcher for each window, then either save the returned rows or apply their status to stored
 * order lines. The fetchers first ask the API for a total count, then page through results with a
 * platform-specific order and stop rule, turning each item into a row of the schema returned by
 * GetOnlinRefundEmpty. For WeiMeng and ZhongtaiFenxiao, the end of the last processed window is
 * kept in KS2_Options, so the next run resumes from there. Both public methods report the outcome
 * through ApiResult.Code and write one accumulated log block in their finally step.
 */
using CommonExtend;
using Kingshop.Api.Central;
using Kingshop.Dal;
using Kingshop.Entity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingshop.Api
{
    /// <summary>
    /// Every branch below compares _ksCustomerEx.PlatformID with EParterSite values, so a platform
    /// that is not named explicitly falls into the generic final branch of each method.
    /// </summary>
    public class RefundCentral : IApi.IRefund, IApi.IRefundStatus
    {
        /// <summary>
        /// Data layer for the online-refund table: it supplies the empty schema the fetchers fill,
        /// and the save and status-update calls the public methods make.
        /// </summary>
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Per-shop option store, used here only to read and write the resume timestamps under
        /// Central_GetRefundGoods_MaxEndTime and Central_GetRefundUpdateGoods.
        /// </summary>
        KS2_Options dalKS2_Options = new KS2_Options();
        private readonly ApiClient _apiClient;

        public RefundCentral(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            // The API client is created from the same shop context the rest of the class reads,
            // and it is the only route to the remote API in this class.
            _apiClient = new ApiClient(ksCustomerEx);
        }
        /// <summary>
        /// 下载退款单
        /// </summary>
        /// <returns></returns>
        public ApiResult Download()
        {
            // Fetches refund-goods rows through GetOnlineRefundGoods(from, to) and saves them,
            // using a window scheme chosen by platform. An exception in any window sets Code to -1
            // with the message in Msg and stops the remaining windows, but rows already saved by
            // earlier windows stay saved. Code is 1 only when every window completes.
            ApiResult result = new ApiResult();
            StringBuilder sbLog = new StringBuilder();
            sbLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}]中台平台退款单", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                int count = 0;
                // ZhongTai_Amazon covers the last 48 hours in 5-hour windows, with the last one
                // clamped to now: 48 / 5 gives nine full windows and a final 3-hour one. beginTime
                // advances to the unclamped end, so the loop stops once that end passes now.
                if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Amazon)
                {
                    DateTime beginTime = DateTime.Now.AddDays(-2);
                    DateTime endTime = DateTime.Now;
                    while (beginTime <= endTime)
                    {
                        DateTime arrivalEndTime = beginTime.AddHours(5);
                        DataTable dtDown = GetOnlineRefundGoods(beginTime, arrivalEndTime > endTime ? endTime : arrivalEndTime);
                        if (dtDown != null && dtDown.Rows.Count > 0)
                        {
                            // The fetched rows pass through UpdateOnlineRefundByOriginalOrder
                            // before saving, and its returned table replaces the fetched one, so
                            // the save writes whatever that call produced.
                            dtDown = _dalKS2_OnlineRefund.UpdateOnlineRefundByOriginalOrder(dtDown);
                            _dalKS2_OnlineRefund.SaveOnlineRefund(dtDown);
                            count = count + dtDown.Rows.Count;
                        }

                        beginTime = arrivalEndTime;
                    }
                    sbLog.AppendLine(string.Format("[{0}]共下载{1}个退款单", Utils.DateTimeNowString(), count));
                }
                else if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Jd)
                {
                    // ZhongTai_Jd walks ten days back in one-day windows. Each window's end is not
                    // clamped, so the last request reaches up to one day past now.
                    // UpdateOnlineRefundNum runs once after all windows, even when nothing was
                    // saved.
                    DateTime beginTime = DateTime.Now.AddDays(-10);
                    DateTime endTime = DateTime.Now;
                    while (beginTime <= endTime)
                    {
                        DataTable dt = GetOnlineRefundGoods(beginTime, beginTime.AddDays(1));
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            _dalKS2_OnlineRefund.SaveOnlineRefund(dt);
                            count = count + dt.Rows.Count;
                        }
                        beginTime = beginTime.AddDays(1);
                    }
                    _dalKS2_OnlineRefund.UpdateOnlineRefundNum(_ksCustomerEx.PlatformID);
                    sbLog.AppendLine(string.Format("[{0}]共下载{1}个退款单", Utils.DateTimeNowString(), count));
                }
                else if (new int[] { (int)EParterSite.WeiMeng, (int)EParterSite.ZhongtaiFenxiao }.Contains(_ksCustomerEx.PlatformID))
                {
                    // Resumes from the stored end of the last completed window when it parses as a
                    // date, stepping one minute back so records stamped at that boundary are
                    // requested again. Otherwise the run starts 20 days back.
                    string strMaxEndTime = dalKS2_Options.GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.Central_GetRefundGoods_MaxEndTime);
                    DateTime beginTime = DateTime.Now.AddDays(-20);
                    DateTime endTime = DateTime.Now;
                    // True on a resumed run; it switches the window size from 5 days to 5 hours.
                    bool IsUpdateTime = false;
                    if (!string.IsNullOrWhiteSpace(strMaxEndTime) && ConvertService.ConvertToDateTime(strMaxEndTime).HasValue)
                    {
                        beginTime = ConvertService.ConvertToDateTime(strMaxEndTime).Value.AddMinutes(-1);
                        IsUpdateTime = true;
                    }
                    sbLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}][{4}]平台中台退货单,开始时间：{2} 结束时间:{3}", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, beginTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime.ToString("yyyy-MM-dd HH:mm:ss"), _ksCustomerEx.PlatformID));
                    // Strict less-than: if the resume point is not before now, no request is made
                    // and the checkpoint is not rewritten.
                    while (beginTime < endTime)
                    {
                        // On a first run the 20 days split into four 5-day windows. On a resumed
                        // run the span since the checkpoint is cut into 5-hour pieces. In both
                        // cases the last window is clamped to endTime.
                        DateTime arrivalEndTime = IsUpdateTime ? beginTime.AddHours(5) : beginTime.AddDays(5);
                        arrivalEndTime = arrivalEndTime > endTime ? endTime : arrivalEndTime;

                        DataTable dtDown = GetOnlineRefundGoods(beginTime, arrivalEndTime);
                        if (dtDown != null && dtDown.Rows.Count > 0)
                        {
                            _dalKS2_OnlineRefund.SaveOnlineRefund(dtDown);
                            sbLog.AppendLine(string.Format("[{0}]已下载{1}个退款单，继续下载", Utils.DateTimeNowString(), dtDown.Rows.Count));
                            count = count + dtDown.Rows.Count;
                        }

                        beginTime = arrivalEndTime;
                        // The checkpoint is written after every window, empty ones included, so an
                        // exception in a later window leaves the resume point at the last window
                        // that finished. On the final window the stored value is the endTime
                        // captured at the start of the method.
                        dalKS2_Options.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.Central_GetRefundGoods_MaxEndTime, arrivalEndTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                else
                {
                    // Any other platform gets one request covering the last 20 days, and
                    // GetOnlineRefundGoods handles the paging.
                    DateTime beginTime = DateTime.Now.AddDays(-20);
                    DateTime endTime = DateTime.Now;

                    DataTable dt = GetOnlineRefundGoods(beginTime, endTime);

                    if (dt != null && dt.Rows.Count > 0)
                    {
                        _dalKS2_OnlineRefund.SaveOnlineRefund(dt);
                        count = dt.Rows.Count;
                    }
                }

                sbLog.AppendLine(string.Format("[{0}]共下载{1}个退款单", Utils.DateTimeNowString(), count));
                result.Code = 1;
            }
            catch (Exception ex)
            {
                // Failures are returned rather than rethrown: the caller sees only Code -1 and the
                // message, while the stack trace goes only to the log.
                result.Code = -1;
                result.Msg = ex.Message;
                sbLog.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sbLog.AppendLine(ex.Message);
                sbLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                // The finally step runs on success and failure alike, so each call writes one log
                // block, ended by two blank lines as a separator.
                sbLog.AppendLine();
                sbLog.AppendLine();
                Log.SaveLog(sbLog.ToString());
            }

            return result;
        }
        /// <summary>
        /// 下载退款状态
        /// </summary>
        /// <returns></returns>
        public ApiResult DownloadRefundStatus()
        {
            // Fetches refund records through GetOnlineRefund and applies their status to stored
            // data. The window schemes mirror Download, but the resume checkpoint uses its own
            // key, so the two methods advance independently. Error handling and logging follow
            // Download.
            ApiResult result = new ApiResult();
            StringBuilder sbLog = new StringBuilder();
            sbLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}]退款状态", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                // ZhongTai_Wxxd is rejected up front. The exception lands in the catch below, so
                // the call returns Code -1 with this message instead of throwing to the caller.
                if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Wxxd)
                {
                    throw new Exception("[" + _ksCustomerEx.KSCustomer_ID + "]微小店不支持退款");
                }

                int count = 0;
                if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Amazon)
                {
                    DateTime beginTime = DateTime.Now.AddDays(-2);
                    DateTime endTime = DateTime.Now;
                    while (beginTime <= endTime)
                    {
                        DateTime arrivalEndTime = beginTime.AddHours(5);
                        DataTable dtDown = GetOnlineRefund(beginTime, arrivalEndTime > endTime ? endTime : arrivalEndTime);
                        // There is no empty check here. Every window's table, including an empty
                        // one, goes through UpdateOnlineRefundByOriginalOrder and then the status
                        // update keyed by sub-order ID, and its row count is added to the total.
                        dtDown = _dalKS2_OnlineRefund.UpdateOnlineRefundByOriginalOrder(dtDown);
                        _dalKS2_OnlineRefund.UpateRefundStatusBySubOrderID(dtDown, _ksCustomerEx.PlatformID);
                        count = count + dtDown.Rows.Count;
                        beginTime = arrivalEndTime;
                    }
                }
                else if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Jd)
                {
                    DateTime beginTime = DateTime.Now.AddDays(-10);
                    DateTime endTime = DateTime.Now;
                    while (beginTime <= endTime)
                    {
                        // Uses the same one-day windows as Download, with the last window ending
                        // up to a day past now. Unlike Download, there is no UpdateOnlineRefundNum
                        // step afterwards.
                        DataTable dt = GetOnlineRefund(beginTime, beginTime.AddDays(1));
                        _dalKS2_OnlineRefund.UpateRefundStatusBySubOrderID(dt, _ksCustomerEx.PlatformID);
                        count = count + dt.Rows.Count;
                        beginTime = beginTime.AddDays(1);
                    }
                }
                else if (new int[] { (int)EParterSite.WeiMeng, (int)EParterSite.ZhongtaiFenxiao }.Contains(_ksCustomerEx.PlatformID))
                {
                    // Reads the status checkpoint, which is separate from the download checkpoint.
                    // It uses the same one-minute overlap, the same 20-day default and the same
                    // 5-hour or 5-day window sizes.
                    string strMaxEndTime = dalKS2_Options.GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.Central_GetRefundUpdateGoods);
                    DateTime beginTime = DateTime.Now.AddDays(-20);
                    DateTime endTime = DateTime.Now;
                    bool IsUpdateTime = false;
                    if (!string.IsNullOrWhiteSpace(strMaxEndTime) && ConvertService.ConvertToDateTime(strMaxEndTime).HasValue)
                    {
                        beginTime = ConvertService.ConvertToDateTime(strMaxEndTime).Value.AddMinutes(-1);
                        IsUpdateTime = true;
                    }
                    sbLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}][{4}]平台中台退款单,开始时间：{2} 结束时间:{3}", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, beginTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime.ToString("yyyy-MM-dd HH:mm:ss"), _ksCustomerEx.PlatformID));
                    while (beginTime < endTime)
                    {
                        DateTime arrivalEndTime = IsUpdateTime ? beginTime.AddHours(5) : beginTime.AddDays(5);
                        arrivalEndTime = arrivalEndTime > endTime ? endTime : arrivalEndTime;

                        DataTable dtDown = GetOnlineRefund(beginTime, arrivalEndTime);
                        if (dtDown != null && dtDown.Rows.Count > 0)
                        {
                            // ZhongtaiFenxiao rows are saved as refund records before their status
                            // is applied, while WeiMeng rows only update status.
                            if(_ksCustomerEx.PlatformID == (int)EParterSite.ZhongtaiFenxiao)
                            {
                                _dalKS2_OnlineRefund.SaveOnlineRefund(dtDown);
                            }
                            _dalKS2_OnlineRefund.UpateRefundStatusBySubOrderID(dtDown, _ksCustomerEx.PlatformID);
                            sbLog.AppendLine(string.Format("[{0}]已下载{1}个退款单，继续下载", Utils.DateTimeNowString(), dtDown.Rows.Count));
                            count = count + dtDown.Rows.Count;
                        }

                        beginTime = arrivalEndTime;
                        // As in Download, the checkpoint advances after each window whether or not
                        // rows came back.
                        dalKS2_Options.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.Central_GetRefundUpdateGoods, arrivalEndTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                else
                {
                    // Generic case: one request covering the last 20 days.
                    DateTime beginTime = DateTime.Now.AddDays(-20);
                    DateTime endTime = DateTime.Now;

                    DataTable dt = GetOnlineRefund(beginTime, endTime);

                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // The status routine is picked by platform. DaYang uses
                        // UpateWeiMengRefundStatus with the table alone, JingDongCZ uses the same
                        // routine with the platform ID, and every other platform updates by
                        // sub-order ID.
                        if (_ksCustomerEx.PlatformID == (int)EParterSite.DaYang)
                        {
                            _dalKS2_OnlineRefund.UpateWeiMengRefundStatus(dt);
                        }
                        else if (_ksCustomerEx.PlatformID == (int)EParterSite.JingDongCZ)
                        {
                            _dalKS2_OnlineRefund.UpateWeiMengRefundStatus(dt, _ksCustomerEx.PlatformID);
                        }
                        else
                        {
                            _dalKS2_OnlineRefund.UpateRefundStatusBySubOrderID(dt, _ksCustomerEx.PlatformID);
                        }
                        count = dt.Rows.Count;
                    }
                }
                sbLog.AppendLine(string.Format("[{0}]共下载{1}个退款单", Utils.DateTimeNowString(), count));
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                sbLog.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sbLog.AppendLine(ex.Message);
                sbLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                sbLog.AppendLine();
                sbLog.AppendLine();
                Log.SaveLog(sbLog.ToString());
            }

            return result;
        }
        /// <summary>
        /// 下载退换货退款商品
        /// </summary>
        /// <param name="timeForm">开始时间</param>
        /// <param name="timeTo">结束时间</param>
        /// <returns></returns>
        private DataTable GetOnlineRefundGoods(DateTime timeForm, DateTime timeTo)
        {
            // Builds a table of refund-goods rows for one time window and keeps only items whose
            // refundType is "1". A first request with page 1 and page size 1 (50 for
            // ZhongTai_Dayang) is made only to read totalCount. ZhongTai_LeShop skips this request
            // and relies on cursor paging instead.
            DataTable dtOnlineRefund = _dalKS2_OnlineRefund.GetOnlinRefundEmpty();
            int totalCount = 0;
            if (_ksCustomerEx.PlatformID != (int)EParterSite.ZhongTai_LeShop)
            {
                totalCount = _apiClient.GetRefundGoods(timeForm, timeTo, "", 1, _ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Dayang ? 50 : 1, null).totalCount;
            }

            int intPageCount = 0;
            int pageIndex;
            // Page size defaults to 50, and the ZhongTai_Dayang line keeps it at 50.
            // ZhongtaiFenxiao uses 100, and ZhongTai_Amazon and ZhongTai_Jd are lowered to 30
            // below.
            int pageSize = 50;
            if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Dayang) pageSize = 50;
            if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongtaiFenxiao)
            {
                pageSize = 100;//最大只能拉取100条数据
            }
            if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Amazon || _ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Jd)
            {
                pageSize = 30;//最大只能拉取30条数据
                // The page count is the ceiling of totalCount / 30. For example, 65 records give 2
                // remainder 5, so 3 pages read upward from page 1. A totalCount of 0 gives 0
                // pages, and the loop never runs.
                intPageCount = totalCount % pageSize == 0 ? totalCount / pageSize : totalCount / pageSize + 1;
                pageIndex = 1;
            }
            else if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_LeShop)
            {
                // LeShop has no count, so the limit is set very high, and the loop actually ends
                // through the link-next check further down.
                intPageCount = 99999;
                pageIndex = 1;
            }
            else
            {
                // Other platforms start at the last page and count down to 1. For example,
                // totalCount 120 with page size 50 gives 2 remainder 20, so the pages read are 3,
                // 2, 1. With totalCount 0 the start page is 0, and no request follows the count
                // probe.
                pageIndex = totalCount % pageSize == 0 ? totalCount / pageSize : totalCount / pageSize + 1;
                intPageCount = pageIndex;
            }

            // Starts as null for the first page. After each response it holds that response's
            // extendedData converted to DynamicData, and it is sent with the next request,
            // carrying paging state from call to call.
            List<DynamicData> extendedData = null;
            while (pageIndex > 0 && pageIndex <= intPageCount)
            {
                RefundResponse res = _apiClient.GetRefundGoods(timeForm, timeTo, "", pageIndex, pageSize, extendedData);
                extendedData = DynamicDataRequest.ConvertExtendedDataToDynamicData(res.extendedData);
                //赋值订单表
                if (res?.returnData != null)
                {
                    foreach (ReturnDataContent rdc in res.returnData)
                    {
                        if (rdc.refundType != "1") continue;
                        // Rows are matched by RefundId within this table only. If the earlier
                        // row's Modified is at or before the new refundTime, the earlier row is
                        // replaced; otherwise the new item is skipped. A comparison involving a
                        // null DateTime? is false, so if either time fails to convert, the earlier
                        // row is kept and the new item dropped.
                        DataRow[] dataRows = dtOnlineRefund.AsEnumerable().Where(a => a["RefundId"].ToString() == rdc.refundId).ToArray();
                        var modified = Torvoza.Core.ConvertService.ConvertToDateTime(rdc.refundTime);
                        if (dataRows.Length != 0)
                        {
                            var modified2 = Torvoza.Core.ConvertService.ConvertToDateTime(dataRows[0]["Modified"]);

                            if (modified2 <= modified)
                            {
                                //如果是已经存在的数据，且更新时间早于拉取数据的时间。则删除
                                dtOnlineRefund.Rows.Remove(dataRows[0]);
                            }
                            else
                            {
                                continue;
                            }
                        }

                        DataRow row = dtOnlineRefund.NewRow();
                        row["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                        row["RefundId"] = rdc.refundId;
                        row["EOrderID"] = rdc.orderId;
                        row["EOrderGoodsID"] = rdc.subOrderId;
                        if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_LeShop)
                        {
                            // Only refundType "1" reaches this point, so ZhongTai_LeShop rows here
                            // always get WAIT_SELLER_CONFIRM_GOODS.
                            row["Status"] = ConvertService.ConvertToInt(rdc.refundType) == 1 ? "WAIT_SELLER_CONFIRM_GOODS" : "SUCCESS";
                        }
                        else
                        {
                            row["Status"] = rdc.refundStatus;
                        }
                        // Created and Modified both come from refundTime and become DBNull when it
                        // does not convert. Modified is the value the duplicate check above
                        // compares against.
                        if (!ConvertService.ConvertToDateTime(rdc.refundTime).HasValue) row["Created"] = DBNull.Value; else row["Created"] = ConvertService.ConvertToDateTime(rdc.refundTime);
                        if (!ConvertService.ConvertToDateTime(rdc.refundTime).HasValue) row["Modified"] = DBNull.Value; else row["Modified"] = ConvertService.ConvertToDateTime(rdc.refundTime);
                        row["RefundFee"] = ConvertService.ConvertToDecimal(rdc.refundAmount);
                        row["LogisticsID"] = rdc.logisticsId;
                        row["CompanyName"] = rdc.logisticsName;
                        row["ExpressNo"] = rdc.trackingNo;
                        row["Reason"] = rdc.refundReason;

                        // The same sku value fills both SkuId and Barcode.
                        row["SkuId"] = rdc.sku;
                        row["Barcode"] = rdc.sku;
                        row["Num"] = ConvertService.ConvertToInt(rdc.refundQuantity);
                        row["Price"] = rdc.refundPrice.GetValueOrDefault();
                        row["StoreID"] = rdc.shopNo;

                        // HasGoodReturn is true when the numeric refundType equals
                        // EGdOrHh.GoodReturn.
                        row["HasGoodReturn"] = ConvertService.ConvertToInt(rdc.refundType) == (int)EGdOrHh.GoodReturn;
                        if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Amazon)
                        {
                            // For ZhongTai_Amazon, the item's scene_code extended entry sets
                            // Cs_status and Description: 1 means a quality-inspection return, 2 a
                            // buyer return, and any other value leaves Description empty. Num is
                            // then forced to 1, overriding refundQuantity.
                            var csStatus = ConvertService.ConvertToInt(rdc.extendedData?.Where(x => x.id == "scene_code")?.FirstOrDefault()?.value);
                            row["Description"] = csStatus == 1 ? "1.质检鉴定退货" : csStatus == 2 ? "2.买家客退" : "";
                            row["Cs_status"] = csStatus;
                            row["Num"] = 1;//售后数量(1表示售后1件) api不返回产品条码，订单内容却有条码，这里暂时写死1
                        }
                        dtOnlineRefund.Rows.Add(row);
                    }
                }

                // Stop rules: Amazon stops at the first empty page or the page count. Jd stops
                // when the response has no extended data. LeShop also stops when no link-next
                // entry is present. All other platforms move one page down.
                if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Amazon)
                {
                    if (res?.returnData == null || !(res.returnData.Count > 0)) break;
                    pageIndex++;
                }
                else if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Jd || _ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_LeShop)
                {
                    if (extendedData == null || !(extendedData.Count > 0)) break;
                    if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_LeShop && extendedData.Where(x => x.id == "link-next").Count() == 0) break;
                    pageIndex++;
                }
                else
                {
                    pageIndex--;
                }
            }
            return dtOnlineRefund;
        }
        /// <summary>
        /// 下载退款单
        /// </summary>
        /// <param name="timeForm">开始时间</param>
        /// <param name="timeTo">结束时间</param>
        /// <returns></returns>
        private DataTable GetOnlineRefund(DateTime timeForm, DateTime timeTo)
        {
            // Uses the same count probe, page sizes, paging order and stop rules as
            // GetOnlineRefundGoods, but reads through GetRefund. Its filter also differs: every
            // refundType except "3" is kept.
            DataTable dtOnlineRefund = _dalKS2_OnlineRefund.GetOnlinRefundEmpty();
            int totalCount = 0;
            if (_ksCustomerEx.PlatformID != (int)EParterSite.ZhongTai_LeShop)
            {
                totalCount = _apiClient.GetRefund(timeForm, timeTo, "", "", 1, _ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Dayang ? 50 : 1, null).totalCount;
            }

            int intPageCount = 0;
            int pageIndex;
            int pageSize = 50;
            if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Dayang) pageSize = 50;
            if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongtaiFenxiao)
            {
                pageSize = 100;//最大只能拉取100条数据
            }
            if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Amazon
                || _ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Jd)
            {
                pageSize = 30;//最大只能拉取30条数据
                intPageCount = totalCount % pageSize == 0 ? totalCount / pageSize : totalCount / pageSize + 1;
                pageIndex = 1;
            }
            else if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_LeShop)
            {
                intPageCount = 99999;
                pageIndex = 1;
            }
            else
            {
                pageIndex = totalCount % pageSize == 0 ? totalCount / pageSize : totalCount / pageSize + 1;
                intPageCount = pageIndex;
            }

            List<DynamicData> extendedData = null;
            while (pageIndex > 0 && pageIndex <= intPageCount)
            {
                RefundResponse res = _apiClient.GetRefund(timeForm, timeTo, "", "", pageIndex, pageSize, extendedData);
                extendedData = DynamicDataRequest.ConvertExtendedDataToDynamicData(res.extendedData);

                //赋值订单表
                foreach (ReturnDataContent rdc in res.returnData)
                {
                    if (rdc.refundType == "3") continue;//已经发货的第三方平台推送下发的《订单拦截】请求取消订单，无须保存
                    DataRow row = dtOnlineRefund.NewRow();
                    // Applies the same replace-or-skip rule by RefundId and Modified as
                    // GetOnlineRefundGoods, so an item with a later refundTime replaces the
                    // earlier row.
                    DataRow[] dataRows = dtOnlineRefund.AsEnumerable().Where(a => a["RefundId"].ToString() == rdc.refundId).ToArray();
                    var modified = Torvoza.Core.ConvertService.ConvertToDateTime(rdc.refundTime);
                    if (dataRows.Length != 0)
                    {
                        var modified2 = Torvoza.Core.ConvertService.ConvertToDateTime(dataRows[0]["Modified"]);

                        if (modified2 <= modified)
                        {
                            //如果是已经存在的数据，且更新时间早于拉取数据的时间。则删除
                            dtOnlineRefund.Rows.Remove(dataRows[0]);
                        }
                        else
                        {
                            continue;
                        }
                    }

                    row["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    row["RefundId"] = rdc.refundId;
                    row["EOrderID"] = rdc.orderId;
                    row["EOrderGoodsID"] = rdc.subOrderId;
                    if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_LeShop)
                    {
                        // Here refundType is not limited to "1", so LeShop rows get
                        // WAIT_SELLER_CONFIRM_GOODS for type 1 and SUCCESS for any other kept
                        // type.
                        row["Status"] = ConvertService.ConvertToInt(rdc.refundType) == 1 ? "WAIT_SELLER_CONFIRM_GOODS" : "SUCCESS";
                    }
                    else
                    {
                        row["Status"] = rdc.refundStatus;
                    }
                    if (!ConvertService.ConvertToDateTime(rdc.refundTime).HasValue) row["Created"] = DBNull.Value; else row["Created"] = ConvertService.ConvertToDateTime(rdc.refundTime);
                    if (!ConvertService.ConvertToDateTime(rdc.refundTime).HasValue) row["Modified"] = DBNull.Value; else row["Modified"] = ConvertService.ConvertToDateTime(rdc.refundTime);
                    row["RefundFee"] = ConvertService.ConvertToDecimal(rdc.refundAmount);
                    row["LogisticsID"] = rdc.logisticsId;
                    row["CompanyName"] = rdc.logisticsName;
                    row["ExpressNo"] = rdc.trackingNo;
                    row["Reason"] = rdc.refundReason;

                    row["SkuId"] = rdc.sku;
                    row["Barcode"] = rdc.sku;
                    row["Num"] = ConvertService.ConvertToInt(rdc.refundQuantity);
                    row["Price"] = rdc.refundPrice.GetValueOrDefault();
                    row["StoreID"] = rdc.shopNo;

                    row["HasGoodReturn"] = ConvertService.ConvertToInt(rdc.refundType) == (int)EGdOrHh.GoodReturn;
                    if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Amazon)
                    {
                        // Same Amazon scene_code mapping as in GetOnlineRefundGoods, with Num
                        // again fixed at 1.
                        var csStatus = ConvertService.ConvertToInt(rdc.extendedData?.Where(x => x.id == "scene_code")?.FirstOrDefault()?.value);
                        row["Description"] = csStatus == 1 ? "1.质检鉴定退货" : csStatus == 2 ? "2.买家客退" : "";
                        row["Cs_status"] = csStatus;
                        row["Num"] = 1;//售后数量(1表示售后1件) api不返回产品条码，订单内容却有条码，这里暂时写死1
                    }
                    dtOnlineRefund.Rows.Add(row);
                }

                // Same stop rules as in GetOnlineRefundGoods: an empty page ends Amazon, missing
                // extended data ends Jd and LeShop, and everyone else counts down.
                if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Amazon)
                {
                    if (res.returnData == null || !(res.returnData.Count > 0)) break;

                    pageIndex++;
                }
                else if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Jd || _ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_LeShop)
                {
                    if (extendedData == null || !(extendedData.Count > 0)) break;
                    if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_LeShop && extendedData.Where(x => x.id == "link-next").Count() == 0) break;
                    pageIndex++;
                }
                else
                {
                    pageIndex--;
                }

            }
            return dtOnlineRefund;
        }
        /// <summary>
        /// 下载退换货退款商品(更新时调用)
        /// </summary>
        /// <param name="dtOnlineRefund">原来的退款数据</param>
        /// <returns></returns>
        private DataTable GetOnlineRefundGoods(DataTable dtOnlineRefund)
        {
            // Appends rows to the given table, or to a new empty one when it is null, for a fixed
            // window: the last 20 days, or the last 5 hours for ZhongTai_Amazon. Unlike the
            // windowed fetcher, it keeps every refundType, does no RefundId de-duplication, fills
            // fewer columns and has no ZhongTai_LeShop case, so LeShop goes through the count
            // probe and descending paging here.
            if (dtOnlineRefund == null) dtOnlineRefund = _dalKS2_OnlineRefund.GetOnlinRefundEmpty();

            DateTime timeForm = DateTime.Now.AddDays(-20);
            DateTime timeTo = DateTime.Now;
            if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Amazon)
            {
                timeForm = timeTo.AddHours(-5);
            }
            int totalCount = _apiClient.GetRefundGoods(timeForm, timeTo, "", 1, _ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Dayang ? 50 : 1, null).totalCount;

            int intPageCount = 0;
            int pageIndex;
            int pageSize = 50;
            if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Dayang) pageSize = 50;

            if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongtaiFenxiao)
            {
                pageSize = 100;//最大只能拉取100条数据
            }
            if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Amazon || _ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Jd)
            {
                pageSize = 30;//最大只能拉取30条数据
                // Amazon and Jd read upward from page 1 with 30 rows per page. For example,
                // totalCount 31 gives 2 pages.
                intPageCount = totalCount % pageSize == 0 ? totalCount / pageSize : totalCount / pageSize + 1;
                pageIndex = 1;
            }
            else
            {
                // Every other platform reads downward from the last page. For example, totalCount
                // 250 with page size 100 for ZhongtaiFenxiao gives pages 3, 2, 1.
                pageIndex = totalCount % pageSize == 0 ? totalCount / pageSize : totalCount / pageSize + 1;
                intPageCount = pageIndex;
            }

            List<DynamicData> extendedData = null;
            while (pageIndex > 0 && pageIndex <= intPageCount)
            {
                RefundResponse res = _apiClient.GetRefundGoods(timeForm, timeTo, "", pageIndex, pageSize, extendedData);
                extendedData = DynamicDataRequest.ConvertExtendedDataToDynamicData(res.extendedData);
                foreach (ReturnDataContent rdc in res.returnData)
                {
                    DataRow row = dtOnlineRefund.NewRow();
                    row["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    row["RefundId"] = rdc.refundId;
                    row["EOrderID"] = rdc.orderId;
                    row["EOrderGoodsID"] = rdc.subOrderId;
                    row["Status"] = rdc.refundStatus;
                    if (!ConvertService.ConvertToDateTime(rdc.refundTime).HasValue) row["Created"] = DBNull.Value; else row["Created"] = ConvertService.ConvertToDateTime(rdc.refundTime);
                    if (!ConvertService.ConvertToDateTime(rdc.refundTime).HasValue) row["Modified"] = DBNull.Value; else row["Modified"] = ConvertService.ConvertToDateTime(rdc.refundTime);
                    row["RefundFee"] = ConvertService.ConvertToDecimal(rdc.refundAmount);
                    row["LogisticsID"] = rdc.logisticsId;
                    row["CompanyName"] = rdc.logisticsName;
                    row["ExpressNo"] = rdc.trackingNo;
                    row["Reason"] = rdc.refundReason;
                    row["HasGoodReturn"] = ConvertService.ConvertToInt(rdc.refundType) == (int)EGdOrHh.GoodReturn;
                    dtOnlineRefund.Rows.Add(row);
                }

                // Only Amazon (stops on an empty page) and Jd (stops on missing extended data)
                // stop early here. All other platforms count down to page 0.
                if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Amazon)
                {
                    if (res.returnData == null || !(res.returnData.Count > 0)) break;
                    pageIndex++;
                }
                else if (_ksCustomerEx.PlatformID == (int)EParterSite.ZhongTai_Jd)
                {
                    if (extendedData == null || !(extendedData.Count > 0)) break;
                    pageIndex++;
                }
                else
                {
                    pageIndex--;
                }
            }

            return dtOnlineRefund;
        }
    }
}
