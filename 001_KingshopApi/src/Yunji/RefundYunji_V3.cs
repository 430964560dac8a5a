/*
 * Downloads Yunji refund records for one shop over the last 20 days and writes their statuses
 * locally. Download splits the span into 2400-second windows. For each window, GetOnlineRefund
 * asks GetRefundTotal for the count, then has GetRefundList fill one table page by page. Each
 * platform status is mapped through the list loaded in the constructor by
 * ConvertGoodsRefundStatusID. Each non-empty window table is persisted before the next window is
 * fetched. Any API or mapping error ends the run and leaves earlier windows saved, and the log is
 * written either way.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Kingshop.Api.Yunji
{
    /// <summary>
    /// 退款单下载接口_云集
    /// </summary>
    public class RefundYunji_V3 : IRefund
    {
        /// <summary>
        /// Platform-to-local refund status mapping, loaded once per instance for the shop's
        /// platform and searched by ConvertGoodsRefundStatusID.
        /// </summary>
        private readonly List<KS2_OrderGoodsRefundStatusEx> _ks2_GoodsRefundStatusExList;
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient_V3 _apiClient;
        /// <summary>
        /// Supplies the empty refund table schema that GetRefundList fills, and persists each
        /// window's rows.
        /// </summary>
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ksCustomerEx">店铺1</param>
        public RefundYunji_V3(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient_V3(ksCustomerEx);
            _ks2_GoodsRefundStatusExList = new KS2_OrderStatus().GetKS2_OrderGoodsRefundStatus(ksCustomerEx.PlatformID);
        }

        #region IRefund 成员

        /// <summary>
        /// 下载平台退款单
        /// </summary>
        /// <returns></returns>
        public ApiResult Download()
        {
            ApiResult result = new ApiResult();
            StringBuilder errorMsg = new StringBuilder();
            errorMsg.AppendLine(string.Format("[{0}]开始下载店铺[{1}]云集平台退款单", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                #region 下载订单
                int downCount = 0;
                DateTime startTime = DateTime.Now.AddDays(-20);
                DateTime endTime = DateTime.Now;

                // Fixed windows advance while more than 2400 seconds remain; e.g. a 6000-second
                // span fetches 0–2400 and 2400–4800 here, leaving 1200 seconds for the block
                // below.
                while ((endTime - startTime).TotalSeconds > 2400)
                {
                    DataTable dtGet = GetOnlineRefund(startTime, startTime.AddSeconds(2400));
                    if (dtGet != null && dtGet.Rows.Count > 0)
                    {
                        _dalKS2_OnlineRefund.UpdateKS2_RetailOrderGoodsRefundStatus(dtGet);
                        downCount += dtGet.Rows.Count;
                    }
                    startTime = startTime.AddSeconds(2400);

                }
                // Fetches the leftover span, which is at most 2400 seconds long.
                if (endTime > startTime)
                {
                    DataTable dtGet = GetOnlineRefund(startTime, endTime);
                    if (dtGet != null && dtGet.Rows.Count > 0)
                    {
                        _dalKS2_OnlineRefund.UpdateKS2_RetailOrderGoodsRefundStatus(dtGet);
                        downCount += dtGet.Rows.Count;
                    }
                }
                // Reached only when every window, page and status mapping succeeded; on an
                // exception the downloaded count is not logged, though windows already persisted
                // stay saved.
                result.Code = 1;

                errorMsg.AppendLine(string.Format("[{0}]共下载{1}个退款单", Utils.DateTimeNowString(), downCount));
                #endregion
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                errorMsg.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                errorMsg.AppendLine(ex.Message);
                errorMsg.AppendLine(ex.StackTrace);
            }
            finally
            {
                errorMsg.AppendLine();
                errorMsg.AppendLine();
                Log.SaveLog(errorMsg.ToString());
            }

            return result;
        }

        #endregion

        /// <summary>
        /// 获取线上退单记录
        /// </summary>
        /// <param name="timeFrom">退单开始时间</param>
        /// <param name="timeTo">退单结束时间</param>
        private DataTable GetOnlineRefund(DateTime timeFrom, DateTime timeTo)
        {
            DataTable dtOnlineRefund = _dalKS2_OnlineRefund.GetOnlinRefundEmpty();
            // Pages are ceil(sum / 40): 85 refunds give 85 % 40 = 5, so 2 + 1 = 3 pages; a total
            // of 0 means no list request and an empty table, which Download skips.
            int sum = GetRefundTotal(timeFrom, timeTo);
            int page;
            int pageSize = 40;
            if (sum % pageSize == 0)
            {
                page = sum / pageSize;
            }
            else
            {
                page = sum / pageSize + 1;
            }

            // Pages are requested from last to first, each appending its rows to the same table.
            while (page > 0)
            {
                GetRefundList(timeFrom, timeTo, page, pageSize, dtOnlineRefund);
                page--;
            }

            return dtOnlineRefund;
        }

        private int GetRefundTotal(DateTime startTime, DateTime endTime)
        {
            int totalSize = 0;
            // Requests page 1 with a page size of 1 only to read data.total_results for the
            // window.
            string json = _apiClient.GetRefundList(startTime, endTime, 1, 1);

            JObject jsonJ = JsonConvert.DeserializeObject(json) as JObject;
            // Success needs both flag "success" and code "000"; otherwise message and sub_message
            // are thrown, which ends Download for all later windows.
            if (ConvertService.ConvertToString(jsonJ["flag"]) == "success" && ConvertService.ConvertToString(jsonJ["code"]) == "000")
            {
                totalSize = ConvertService.ConvertToInt(jsonJ["data"]["total_results"]);
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jsonJ["message"]) + ";" + ConvertService.ConvertToString(jsonJ["sub_message"]));
            }
            return totalSize;
        }

        private void GetRefundList(DateTime startTime, DateTime endTime, int pageIndex, int pageSize, DataTable dtOnlineRefund)
        {
            string json = _apiClient.GetRefundList(startTime, endTime, pageIndex, pageSize);
            JObject jsonJ = JsonConvert.DeserializeObject(json) as JObject;
            if (ConvertService.ConvertToString(jsonJ["flag"]) == "success" && ConvertService.ConvertToString(jsonJ["code"]) == "000")
            {
                JToken tradeInfoList = jsonJ["data"]["refunds"];
                foreach (JToken trade in tradeInfoList)
                {
                    DataRow drRefund = dtOnlineRefund.NewRow();
                    drRefund["RefundId"] = ConvertService.ConvertToString(trade["refund_id"]); //退单号
                    drRefund["EOrderID"] = ConvertService.ConvertToString(trade["order_id"]); // 订单号
                    drRefund["RefundFee"] = ConvertService.ConvertToDecimal(trade["received_price"]);     // 退款金额
                    // created_time is stored as the row's Modified value, or DBNull when it does
                    // not convert to a date.
                    drRefund["Modified"] = ConvertService.ConvertToDateTime(trade["created_time"]).HasValue
                                         ? (object)ConvertService.ConvertToDateTime(trade["created_time"])
                                         : DBNull.Value;   //退款单修改时间
                    // A missing status or status "40" is stored as null without lookup; any other
                    // code must exist in the mapping list, or the ArgumentException aborts the
                    // download.
                    drRefund["Status"] = string.IsNullOrEmpty(ConvertService.ConvertToString(trade["status"]))
                                    || ConvertService.ConvertToString(trade["status"]) == "40"
                                         ? (object)null
                                         : ConvertGoodsRefundStatusID(ConvertService.ConvertToString(trade["status"]));
                    dtOnlineRefund.Rows.Add(drRefund);
                }
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jsonJ["message"]) + ";" + ConvertService.ConvertToString(jsonJ["sub_message"]));
            }
        }


        /// <summary>
        /// 把MappingID转换成ID
        /// </summary>
        /// <param name="mappingID"></param>
        /// <returns></returns>
        public string ConvertGoodsRefundStatusID(string mappingID)
        {
            // Matching on MappingID ignores case and takes the first matching entry.
            KS2_OrderGoodsRefundStatusEx ks2_GoodsStatusEx = _ks2_GoodsRefundStatusExList.Find(m => string.Compare(m.MappingID, mappingID, true) == 0);
            if (ks2_GoodsStatusEx == null)
            {
                throw new ArgumentException(string.Format("线上退款状态转换成线下状态失败：店铺“{0}”不包含MappingID = '{1}'的订单状态。", _ksCustomerEx.KSCustomer_ID, mappingID), "mappingID");
            }
            return ks2_GoodsStatusEx.ID;
        }
    }
}
