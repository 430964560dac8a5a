/*
 * Pulls after-sale (refund) records for one shop from XiaoHongShu and hands them to the data layer
 * as DataTables. Both public methods resume from a time checkpoint kept in KS2_Options under their
 * own key. They walk forward in 30-minute windows up to the current time and save the checkpoint
 * after each window, so a later run, or a run after a failure part-way, continues from the last
 * finished window. Each window goes through GetOnlineRefundGoods, which pages the after-sale list,
 * fetches the detail of each after-sale and emits one row per SKU. Download saves those rows and
 * updates refund status, while DownloadRefundStatus only updates status.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using CommonExtend;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Api.XiaoHongShu
{
    /// <summary>
    /// Built per shop: the constructor binds both the API client and the checkpoint keys to the
    /// KSCustomer_ID of the given customer.
    /// </summary>
    public class Refund : IRefund, IRefundStatus
    {
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// API client bound to this shop's customer ID; every list call and detail call goes
        /// through it.
        /// </summary>
        private readonly XhsClient2 _apiClient;
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();
        /// <summary>
        /// Reads and writes the per-shop sync checkpoints, stored as strings in yyyy-MM-dd HH:mm:ss
        /// form.
        /// </summary>
        private KS2_Options dalKS2_Options = new KS2_Options();

        public Refund(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new XhsClient2(ksCustomerEx.KSCustomer_ID);
        }

        /// <summary>
        /// 下载退款
        /// </summary>
        /// <returns></returns>
        public ApiResult Download()
        {
            ApiResult result = new ApiResult();
            StringBuilder logstr = new StringBuilder();
            logstr.AppendLine($"[{Utils.DateTimeNowString()}]开始下载店铺[{_ksCustomerEx.KSCustomer_ID}]中台平台退款单");

            try
            {
                //退款订单同步起始时间
                string optionsTime = dalKS2_Options.GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.XiaoHongShu_Refund);
                int total = 0;
                // The start defaults to five days back when no checkpoint exists or it does not
                // parse. The end is fixed once at the start of the run, so records changed during
                // the run are left for the next run.
                DateTime formTime = DateTime.Now.AddDays(-5);
                DateTime toTime = DateTime.Now;
                if (!string.IsNullOrWhiteSpace(optionsTime) && ConvertService.ConvertToDateTime(optionsTime) != null)
                {
                    // Stepping back one minute overlaps the previous run's last window, so records
                    // at that edge are fetched again rather than skipped. Rows can therefore
                    // repeat across runs.
                    formTime = ConvertService.ConvertToDateTime(optionsTime).Value.AddMinutes(-1);
                }

                // Worked example: a checkpoint of 10:00 with the current time 11:10 gives a start
                // of 09:59 and the windows 09:59–10:29, 10:29–10:59 and 10:59–11:10. formTime then
                // becomes 11:29, which is past toTime, so the loop ends with 11:10 saved.
                while (formTime <= toTime)
                {
                    DateTime tempTime = formTime.AddMinutes(30);
                    //退款中商品
                    DataTable dt = GetOnlineRefundGoods(formTime, tempTime > toTime ? toTime : tempTime,
                        new List<int> {1});
                    // Nothing is written for an empty window, but the checkpoint below still
                    // advances.
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        _dalKS2_OnlineRefund.SaveOnlineRefund(dt);
                        //更新退款状态
                        _dalKS2_OnlineRefund.UpateRefundStatusBySubOrderID(dt, _ksCustomerEx.PlatformID); //退款中
                        total += dt.Rows.Count;
                    }

                    formTime = tempTime;
                    // Saved after every window and clipped to toTime, so an exception in a later
                    // window keeps the progress of the earlier ones.
                    dalKS2_Options.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.XiaoHongShu_Refund,
                        (tempTime > toTime ? toTime : tempTime).ToString("yyyy-MM-dd HH:mm:ss"));
                }
                logstr.AppendLine($"[{Utils.DateTimeNowString()}]共下载{total}个退款单");
                result.Code = 1;
            }
            catch (Exception ex)
            {
                // A failure is reported through Code -1 and the message instead of being rethrown.
                result.Code = -1;
                result.Msg = ex.Message;
                logstr.AppendLine($"[{Utils.DateTimeNowString()}]下载异常");
                logstr.AppendLine(ex.Message);
                logstr.AppendLine(ex.StackTrace);
            }
            finally
            {
                logstr.AppendLine();
                logstr.AppendLine();
                // Runs on success and on failure alike, so each call writes exactly one log entry.
                Log.SaveLog(logstr.ToString());
            }
            return result;
        }

        /// <summary>
        /// 获取售后商品
        /// </summary>
        /// <returns></returns>
        private DataTable GetOnlineRefundGoods(DateTime timeForm, DateTime timeTo, List<int> returnType = null)
        {
            // Starts from the data layer's empty refund table. Each row assignment below indexes a
            // column by name, and a name missing from that table throws.
            DataTable dt = _dalKS2_OnlineRefund.GetOnlinRefundEmpty();

            bool isBreak = true;
            int pageIndex = 0;
            int pageSize = 50;
            int totalPage = 0;
            while (isBreak)
            {
                pageIndex++;
                var afterSaleInfosList =
                    _apiClient.GetAfterSaleInfosList(timeForm, timeTo, 2, pageIndex, pageSize, returnType); //修改时间
                // The page count is fixed from the first reply as the ceiling of totalCount over
                // 50: 120 gives 3 and 100 gives 2. Later replies do not change it.
                if (pageIndex == 1)
                    totalPage = (int)(afterSaleInfosList.totalCount % pageSize == 0
                        ? afterSaleInfosList.totalCount / pageSize
                        : (afterSaleInfosList.totalCount / pageSize) + 1);

                // Clearing the flag only stops the next round, so the current page's items are
                // still processed below. With a totalCount of 0, the first page is the only call
                // made.
                if (totalPage == 0 || totalPage <= pageIndex)
                {
                    isBreak = false;
                }

                

                foreach (var afterSaleInfosModel in afterSaleInfosList.afterSaleBasicInfos)
                {
                    // One detail call is made per after-sale, because the list entries carry no
                    // per-SKU data.
                    AfterSaleInfoResponseModel afterSaleInfo = _apiClient.GetAfterSaleInfo(afterSaleInfosModel.returnsId);
                    foreach (var goods in afterSaleInfo.afterSaleInfo.skus)
                    {
                        DataRow dr = dt.NewRow();
                        dr["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                        // An after-sale with several SKUs gets one id per SKU by appending the SKU
                        // id, while a single-SKU after-sale keeps the bare returnsId.
                        dr["RefundId"] = afterSaleInfo.afterSaleInfo.skus.Count > 1
                            ? $"{afterSaleInfo.afterSaleInfo.returnsId}_{goods.skuId}"
                            : afterSaleInfo.afterSaleInfo.returnsId;
                        dr["EOrderID"] = afterSaleInfo.afterSaleInfo.orderId;
                        // The order line key is built from the order id, SKU id and barcode
                        // through ToMD5, so the same SKU and barcode on one order always map to
                        // the same key.
                        dr["EOrderGoodsID"] =
                            $"{afterSaleInfo.afterSaleInfo.orderId}_{goods.skuId}_{goods.barcode}".ToMD5();
                        dr["Status"] = afterSaleInfo.afterSaleInfo.status.ToString();
                        dr["Created"] = afterSaleInfo.afterSaleInfo.applyTime.StampToDateTime();
                        dr["Modified"] = afterSaleInfo.afterSaleInfo.updatedAt.StampToDateTime();
                        dr["RefundFee"] = goods.appliedTotalAmountYuan;
                        // The ?. operator leaves these three logistics fields null when the
                        // after-sale has no return shipment entry.
                        dr["LogisticsID"] = afterSaleInfo.logisticsInfo.afterSale?.expressCompanyCode;
                        dr["CompanyName"] = afterSaleInfo.logisticsInfo.afterSale?.expressCompanyName;
                        dr["ExpressNo"] = afterSaleInfo.logisticsInfo.afterSale?.expressNo;
                        dr["Reason"] = afterSaleInfo.afterSaleInfo.desc;
                        dr["SkuId"] = goods.skuId;
                        dr["Barcode"] = goods.barcode;
                        dr["Num"] = goods.appliedCount;
                        dr["Price"] = goods.price;
                        dr["HasGoodReturn"] = afterSaleInfo.afterSaleInfo.returnType == 1;
                        dt.Rows.Add(dr);
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// 下载退款状态;退款完成
        /// </summary>
        /// <returns></returns>
        public ApiResult DownloadRefundStatus()
        {
            ApiResult result = new ApiResult();
            StringBuilder logstr = new StringBuilder();
            logstr.AppendLine($"[{Utils.DateTimeNowString()}]开始下载店铺[{_ksCustomerEx.KSCustomer_ID}]退款状态");
            try
            {
                //退款订单同步起始时间
                string optionsTime =
                    dalKS2_Options.GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.XiaoHongShu_RefundStatus);
                int total = 0;
                DateTime formTime = DateTime.Now.AddDays(-5);
                DateTime toTime = DateTime.Now;
                if (!string.IsNullOrWhiteSpace(optionsTime) && ConvertService.ConvertToDateTime(optionsTime) != null)
                {
                    formTime = ConvertService.ConvertToDateTime(optionsTime).Value.AddMinutes(-1);
                }

                while (formTime <= toTime)
                {
                    DateTime tempTime = formTime.AddMinutes(30);
                    //退款完成商品
                    DataTable dt = GetOnlineRefundGoods(formTime, tempTime > toTime ? toTime : tempTime,
                        new List<int> {4, 5});
                    // Called even when the window returned no rows, unlike Download, and no rows
                    // are saved here.
                    _dalKS2_OnlineRefund.UpateRefundStatusBySubOrderID(dt, _ksCustomerEx.PlatformID);
                    total += dt.Rows.Count; //退款单笔数

                    formTime = tempTime;
                    // Uses its own key, so this checkpoint advances independently of the one
                    // Download keeps.
                    dalKS2_Options.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.XiaoHongShu_RefundStatus,
                        (tempTime > toTime ? toTime : tempTime).ToString("yyyy-MM-dd HH:mm:ss"));
                }

                logstr.AppendLine($"[{Utils.DateTimeNowString()}]共下载{total}个退款单");
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                logstr.AppendLine($"[{Utils.DateTimeNowString()}]下载异常");
                logstr.AppendLine(ex.Message);
                logstr.AppendLine(ex.StackTrace);
            }
            finally
            {
                logstr.AppendLine();
                logstr.AppendLine();
                Log.SaveLog(logstr.ToString());
            }
            return result;
        }
    }
}
