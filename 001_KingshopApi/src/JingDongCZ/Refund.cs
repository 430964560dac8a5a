/*
 * Downloads JingDong CZ service orders from the last 20 days page by page and turns each detail
 * line into a row of the online refund table. The rows are saved through KS2_OnlineRefund. Only
 * orders in state 22 or 29 produce rows. Progress and failures are collected in one text block and
 * written to the log whatever the outcome.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Torvoza.Core;
using Torvoza.Kingshop.Api.JingDongCZ;
using Torvoza.Kingshop.Commons;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using CommonExtend;

namespace Kingshop.Api.JingDongCZ
{
    public class Refund : IRefund
    {
        private readonly KSCustomerEx KSCustomerEx;
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();

        public Refund(KSCustomerEx ksCustomerEx)
        {
            KSCustomerEx = ksCustomerEx;
        }

        /// <summary>
        /// Returns Code 1 with the saved row count logged, or Code -1 with the message. The finally
        /// block writes the log in both cases.
        /// </summary>
        public ApiResult Download()
        {
            ApiResult result = new ApiResult();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"[{Utils.DateTimeNowString()}]开始下载店铺[{KSCustomerEx.KSCustomer_ID}]京东厂直平台退款单");
            try
            {
                var dt = GetOnlineRefund();
                var count = 0;
                // Nothing is saved when no rows were produced, and the logged count is 0.
                if (dt != null && dt.Rows.Count > 0)
                {
                    _dalKS2_OnlineRefund.SaveOnlineRefund(dt);
                    count = dt.Rows.Count;
                }
                sb.AppendLine($"[{Utils.DateTimeNowString()}]共下载{count}个退款单");
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                sb.AppendLine($"[{Utils.DateTimeNowString()}]下载异常");
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine();
                sb.AppendLine();
                Log.SaveLog(sb.ToString());
            }
            return result;
        }

        private DataTable GetOnlineRefund()
        {
            // Starts from the DAL's empty refund table so the column names used in the mapping
            // exist.
            var dt = _dalKS2_OnlineRefund.GetOnlinRefundEmpty();
            ApiClient Api = new ApiClient(KSCustomerEx.KSCustomer_ID, Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "JCloudServiceUrl"));
            var dateFrom = DateTime.Now.AddDays(-20);
            var dateTo = DateTime.Now;
            var pageNumber = 1;
            var pageSize = 50;
            // Pages from 1 until the API returns null or an empty list, appending each page's rows
            // to the same table.
            while (true)
            {
                List<OrderCancelResultModel> list = Api.Searchpre(dateFrom, dateTo, pageNumber, pageSize);
                if (list != null && list.Count > 0)
                {
                    MapToOnlinRefundDataTable(list, ref dt);
                    pageNumber += 1;
                }
                else
                {
                    break;
                }
            }
            return dt;
        }

        private void MapToOnlinRefundDataTable(List<OrderCancelResultModel> list, ref DataTable dtOnlineRefund)
        {
            try
            {
                foreach (OrderCancelResultModel item in list)
                {
                    // One row per detail line; Barcode and SkuId both take the detail's skuId.
                    foreach (var detail in item.orderDetailList)
                    {
                        DataRow row = dtOnlineRefund.NewRow();
                        row["KSCustomer_ID"] = KSCustomerEx.KSCustomer_ID;
                        row["RefundId"] = item.id;
                        row["EOrderID"] = item.customOrderId;
                        string status = "";
                        // States 22 and 29 both become WAIT_SELLER_CONFIRM_GOODS. Any other state
                        // skips the line, and the new row is never added.
                        if (item.orderState == 22)
                        {
                            status = "WAIT_SELLER_CONFIRM_GOODS";
                        }
                        else if (item.orderState == 29)
                        {
                            status = "WAIT_SELLER_CONFIRM_GOODS";
                        }
                        else
                        {
                            continue;
                        }
                        row["Status"] = status;
                        row["Created"] = item.roApplyDate.StampToDateTime();
                        row["Modified"] = item.modifiedDate.StampToDateTime();
                        row["Barcode"] = detail.skuId;
                        row["Num"] = detail.commodityNum;
                        row["SkuId"] = detail.skuId;
                        dtOnlineRefund.Rows.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("服务单信息转换", ex);
                // The failure is logged here and rethrown, so Download reports Code -1.
                throw;
            }
        }
    }
}
