/*
 * Downloads Yunji refunds from the last 20 days for one shop and writes their refund status to
 * retail order goods. Download walks the period in 40-minute windows, and GetOnlineRefund reads
 * the refund count for each window. It then fetches pages from last to first into one table that
 * starts empty from the DAL. Platform refund statuses are mapped to local IDs through a list
 * loaded in the constructor. Any error stops the walk and is returned as Code -1 rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Kingshop.IApi;
using Kingshop.Entity;
using Kingshop.Dal;
using CommonExtend;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Data;

namespace Kingshop.Api.Yunji
{
    public class RefundYunji : IRefund
    {
        #region private variables

        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();
        /// <summary>
        /// Status mappings for the shop's platform, loaded once when the object is built and
        /// searched by ConvertGoodsRefundStatusID.
        /// </summary>
        private readonly List<KS2_OrderGoodsRefundStatusEx> _ks2_GoodsRefundStatusExList;
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;

        #endregion


        #region constructor

        public RefundYunji(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            // Building a RefundYunji queries the database for the mappings, even if Download is
            // never called.
            _ks2_GoodsRefundStatusExList = new KS2_OrderStatus().GetKS2_OrderGoodsRefundStatus(ksCustomerEx.PlatformID);
        }

        #endregion


        #region IRefund members

        /// <summary>
        /// Takes no range: it always covers the 20 days up to now.
        /// </summary>
        public ApiResult Download()
        {
            ApiResult apiResult = new ApiResult();
            StringBuilder log = new StringBuilder();
            log.AppendLine("[" + Utils.DateTimeNowString() + "]开始下载店铺[" + this._ksCustomerEx.KSCustomer_ID + "]云集平台退款单");
            try
            {
                int totalAll = 0;

                // tempStartTime is taken before endTime, so the span is just over 20 days. That
                // makes 720 full 40-minute windows (28800 minutes / 40) plus a tail of a few
                // milliseconds.
                DateTime tempStartTime = DateTime.Now.AddDays(-20);
                DateTime endTime = DateTime.Now;
                DataTable dt;
                while ((endTime - tempStartTime).TotalSeconds > 40 * 60)
                {
                    dt = GetOnlineRefund(tempStartTime, tempStartTime.AddSeconds(40 * 60));
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // Each window's rows are written right away, so windows finished before an
                        // error keep their updates.
                        _dalKS2_OnlineRefund.UpdateKS2_RetailOrderGoodsRefundStatus(dt);
                        totalAll += dt.Rows.Count;
                    }
                    tempStartTime = tempStartTime.AddSeconds(40 * 60);
                }
                if (endTime > tempStartTime)
                {
                    dt = GetOnlineRefund(tempStartTime, endTime);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        _dalKS2_OnlineRefund.UpdateKS2_RetailOrderGoodsRefundStatus(dt);
                        totalAll += dt.Rows.Count;
                    }
                }
                log.AppendLine("[" + Utils.DateTimeNowString() + "]共下载" + totalAll + "个退款单");
                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                log.AppendLine("[" + Utils.DateTimeNowString() + "]下载异常");
                log.AppendLine(ex.Message);
                log.AppendLine(ex.StackTrace);
            }
            finally
            {
                log.AppendLine();
                log.AppendLine();
                CommonExtend.Log.SaveLog(log.ToString());
            }
            return apiResult;
        }

        #endregion


        #region private methods

        /// <summary>
        /// Returns one table holding every refund in the window, with rows appended page by page in
        /// GetRefundList.
        /// </summary>
        private DataTable GetOnlineRefund(DateTime timeFrom, DateTime timeTo)
        {
            DataTable dtOnlineRefund = this._dalKS2_OnlineRefund.GetOnlinRefundEmpty();
            var totalAll = this.GetRefundTotal(timeFrom, timeTo);

            int pageTotal;
            const int pageSize = 40;
            // Ceiling division with 40 per page: 90 refunds give 2 with remainder 10, so 3 pages,
            // fetched as 3, 2, 1.
            pageTotal = totalAll % pageSize == 0 ? totalAll / pageSize : totalAll / pageSize + 1;
            while (pageTotal > 0)
            {
                GetRefundList(timeFrom, timeTo, pageTotal, pageSize, dtOnlineRefund);
                pageTotal--;
            }
            return dtOnlineRefund;
        }
        private int GetRefundTotal(DateTime startTime, DateTime endTime)
        {
            int total = 0;

            var apiResult = _apiClient.GetRefundList(startTime, endTime, 1, 1);
            var jsonResult = (JsonConvert.DeserializeObject(apiResult)) as JObject;
            if (ConvertService.ConvertToString(jsonResult["flag"]) == "success" && ConvertService.ConvertToString(jsonResult["code"]) == "000")
            {
                // The refund count is read from top-level total_results, not from a nested data
                // object.
                total = ConvertService.ConvertToInt(jsonResult["total_results"]);
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jsonResult["message"]) + ";" + ConvertService.ConvertToString(jsonResult["sub_message"]));
            }

            return total;
        }
        private void GetRefundList(DateTime startTime, DateTime endTime, int pageIndex, int pageSize, DataTable dtOnlineRefund)
        {
            var apiResult = _apiClient.GetRefundList(startTime, endTime, pageIndex, pageSize);

            var jsonResult = (JsonConvert.DeserializeObject(apiResult)) as JObject;

            if (ConvertService.ConvertToString(jsonResult["flag"]) == "success" && ConvertService.ConvertToString(jsonResult["code"]) == "000")
            {
                var jToken = jsonResult["refunds"];
                foreach (var json in jToken)
                {
                    var result = dtOnlineRefund.NewRow();
                    result["RefundId"] = ConvertService.ConvertToString(json["refund_id"]);
                    result["EOrderID"] = ConvertService.ConvertToString(json["order_id"]);
                    result["RefundFee"] = ConvertService.ConvertToDecimal(json["received_price"]);
                    result["Modified"] = ConvertService.ConvertToDateTime(json["created_time"]);
                    // An empty status or "40" leaves Status null. Any other status is mapped, and
                    // a status missing from the mapping list throws, which ends the whole Download
                    // with Code -1.
                    result["Status"] = string.IsNullOrEmpty(ConvertService.ConvertToString(json["status"])) || ConvertService.ConvertToString(json["status"]) == "40" ? null : ConvertGoodsRefundStatusID(ConvertService.ConvertToString(json["status"]));
                    dtOnlineRefund.Rows.Add(result);
                }
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jsonResult["message"]) + ";" + ConvertService.ConvertToString(jsonResult["sub_message"]));
            }
        }
        /// <summary>
        /// Matches MappingID case-insensitively and returns the local ID. It throws
        /// ArgumentException naming the shop and the value when no mapping exists.
        /// </summary>
        public string ConvertGoodsRefundStatusID(string mappingID)
        {
            var ks2_GoodsRefundStatusEx = this._ks2_GoodsRefundStatusExList.Find(m => string.Compare(m.MappingID, mappingID, true) == 0);
            if (ks2_GoodsRefundStatusEx == null)
            {
                throw new ArgumentException(string.Format("线上退款状态转换成线下状态失败：店铺“{0}”不包含MappingID = '{1}'的订单状态。", this._ksCustomerEx.KSCustomer_ID, mappingID), "mappingID");
            }
            return ks2_GoodsRefundStatusEx.ID;
        }

        #endregion
    }
}
