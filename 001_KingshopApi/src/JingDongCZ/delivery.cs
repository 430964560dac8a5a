/*
 * Sends a JingDong order's shipment after first checking that no refund request exists for it.
 * DeliverySend calls ServiceAndRefund, then Outbound, maps the local logistics id to a platform
 * carrier code, and finally posts Delivery. WaybillSend and WholeOrderDelivery are not supported.
 */
using System;
using System.Web;
using System.Data;
using Kingshop.Entity;
using System.Security.Cryptography;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.NewDal;
using Kingshop.IApi;
using CommonExtend;

namespace Kingshop.Api.JingDongCZ
{
    public class Delivery : Kingshop.IApi.IDelivery
    {
        public KSCustomerEx KSCustomerEx;

        public Delivery(KSCustomerEx ksCustomerEx)
        {
            KSCustomerEx = ksCustomerEx;
        }

        /// <summary>
        /// Result codes: 1 means sent, -2 means a refund record was found and nothing was sent, -1
        /// means an exception, with its message in Msg.
        /// </summary>
        public ApiResult DeliverySend(DeliveryInfo info)
        {
            ApiResult res = new ApiResult();
            res.Code = 1;
            Torvoza.Kingshop.Api.JingDongCZ.ApiClient api = new Torvoza.Kingshop.Api.JingDongCZ.ApiClient(KSCustomerEx.KSCustomer_ID, Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "JCloudServiceUrl"));
            try
            {
                var check = api.ServiceAndRefund(info.EOrderID, null, null, 1, 20);
                // Any returned record blocks delivery. The message shows the first record's
                // status, mapped by GetRefundApplyStatus.
                if (check.Count > 0)
                {
                    res.Code = -2;
                    res.Msg = string.Format("订单“{0}”已申请退款，退款申请的当前状态为“{1}”，请核实，以免多发货！",
                        info.EOrderID,
                        GetRefundApplyStatus(check[0].status));
                    Log.SaveLog("DeliverySend(京东厂直)", res.Msg);
                    return res;
                }

                // Outbound runs before the carrier lookup and Delivery. If a later step throws,
                // the Outbound call has already been made.
                api.Outbound(info.EOrderID);

                //获取物流映射
                DataSet dsLogistics = new Kingshop.Dal.KS2_Logistics().SelectByID(info.LogisticsID);
                var dtLogi = dsLogistics.Tables[1];
                // Table 1 of the logistics dataset holds per-platform codes. Without a JingDong
                // row, the raw LogisticsID is used as the carrier code.
                var rows = dtLogi.Select(string.Format("PlatformID={0} ", (int)EPlatform.jingDongCZ));
                string PlatformCode = info.LogisticsID;
                if (rows.Length > 0)
                {
                    PlatformCode = rows[0]["PlatformCode"].ToString();
                }

                var postData = new Torvoza.Kingshop.Api.JingDongCZ.DeliveryModel();
                // Both conversions are called with 0 as the fallback argument.
                postData.customOrderId = UstomConvert.ToLong<string>(info.EOrderID, 0);
                // The estimated date is always three days after the send time.
                postData.estimateDate = DateTime.Now.AddDays(3);
                postData.shipNo = info.ExpressNo;
                postData.carrierId = UstomConvert.ToInt32<string>(PlatformCode, 0);
                postData.carrierBusinessName = info.LogisticsName;

                api.Delivery(postData);
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown; the caller sees them only through Code and Msg.
                res.Code = -1;
                res.Msg = ex.Message;
                Log.SaveLog("DeliverySend(京东厂直)", ex);
            }
            return res;
        }

        public void WaybillSend(DeliveryInfo info)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Status 13 maps to "SUCCESS", 14 to "CLOSED", and any other value to "其他".
        /// </summary>
        private string GetRefundApplyStatus(int status)
        {
            switch (status)
            {
                case 13:
                    return "SUCCESS";
                case 14:
                    return "CLOSED";
                default:
                    return "其他";
            }
        }

        public ApiResult WholeOrderDelivery(DeliveryInfo info)
        {
            // Always returns code -500 without calling the service.
            var r = new ApiResult
            {
                Code = -500,
                Msg = "不支持整单同一包裹发货",
            };
            return r;
        }
    }
}
