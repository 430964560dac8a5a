/*
 * Runs automatic refund handling for one shop through the central platform. Cancel first downloads
 * refund agreement statuses via RefundCentral and stops if that code is below 1, then
 * ExecOnlineReturn walks the pending refunds. For each refund it checks the linked retail orders
 * against two option settings, decides whether to call the central return endpoint, and then
 * writes a log row with the outcome. Upload status 1 means the call succeeded, 2 means the refund
 * was skipped because orders were missing or locked, and 3 means a retail order blocked it or the
 * endpoint returned a non-zero code.
 */
using System;
using System.Text;
using CommonExtend;
using Kingshop.Api.Central;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ConvertService = Torvoza.Core.ConvertService;

namespace Kingshop.Api
{
    public class SendGoodsCancelCentral : ISendGoodsCancel
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();
        private readonly RefundCentral _refundCentral;

        public SendGoodsCancelCentral(KSCustomerEx item)
        {
            _ksCustomerEx = item;
            _apiClient = new ApiClient(item);

            _refundCentral = new RefundCentral(item);
        }

        public ApiResult Cancel()
        {
            var result = new ApiResult();
            var log = new StringBuilder();
            log.AppendLine(string.Format("[{0}]开始执行中台自动退款[{1}]{2}平台", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, _ksCustomerEx.PlatformCode));
            try
            {
                //下载仅退款退货退款方式同意状态 
                result = _refundCentral.DownloadRefundStatus();
                // The early return still passes through finally, so the log is saved, and the
                // caller gets the download step's code and message.
                if (result.Code < 1)
                {
                    return result;
                }

                //执行线上平台退货
                result = ExecOnlineReturn();
                log.AppendLine(string.Format("[{0}]自动退款执行完成", Utils.DateTimeNowString(), ""));
                // Code is set to 1 after ExecOnlineReturn, which itself only ever returns Code 1.
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                log.AppendLine(string.Format("[{0}]自动退款执行异常", Utils.DateTimeNowString()));
                log.AppendLine(ex.Message);
                log.AppendLine(ex.StackTrace);
            }
            finally
            {
                log.AppendLine(string.Format("[{0}]结束执行自动退款", Utils.DateTimeNowString()));
                log.AppendLine();
                log.AppendLine();
                Log.SaveLog(log.ToString());
            }
            return result;
        }

        public ApiResult ExecOnlineReturn()
        {
            var result = new ApiResult { Code = 1 };

            var dt = _dalKS2_OnlineRefund.GetAutoOnlineRefund(_ksCustomerEx.KSCustomer_ID);
            // Option value "1" allows refunds only while every linked retail order has status 0 or
            // 6; any other value blocks only on status 5 (shipped).
            var orderStatus = ConvertService.ConvertToString(new KS2_Options().GetOptionsData("KS_AgProcessedOrderNotAllowAutoRefund"));
            // When true, a lock on any linked retail order blocks the automatic refund.
            var isLock = ConvertService.ConvertToBool(new KS2_Options().GetOptionsData("KS_AgLockedOrderNotAllowAutoRefund"));
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                var item = new KS2_SendGoodsCancelLog();
                item.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
                item.RefundId = ConvertService.ConvertToString(dr["RefundId"]);
                item.EOrderID = ConvertService.ConvertToString(dr["EOrderID"]);
                item.EOrderGoodsID = ConvertService.ConvertToString(dr["EOrderGoodsID"]);
                item.CreateTime = DateTime.Now;
                item.LastUploadTime = DateTime.Now;
                // Starts as SUCCESS; the checks below may change it to FAIL or clear it.
                item.CallStatus = "SUCCESS";

                var retailDs = _dalKS2_OnlineRefund.GetRetailOrderByEOrderGoodsID(_ksCustomerEx.KSCustomer_ID, item.EOrderGoodsID);
                if (retailDs.Tables[0].Rows.Count == 0)
                {
                    // No linked retail order: status 2 and no endpoint call.
                    item.UploadStatus = 2;                        //1为正常上传
                    item.CallStatus = "";
                    item.UploadMsg = "没有相关联的订单数据";
                }
                else
                {
                    var bLock = false;
                    foreach (System.Data.DataRow rdr in retailDs.Tables[0].Rows)
                    {
                        // Ends up holding the last order examined, or the one that caused the
                        // break.
                        item.RetailOrderID = ConvertService.ConvertToString(rdr["RetailOrderID"]);
                        var operatorStatusID = ConvertService.ConvertToInt(rdr["OperatorStatusID"]);
                        bLock = bLock || ConvertService.ConvertToBool(rdr["IsLock"]);                      //只要关联的零售单中有一个被锁定则该仅退款货单就不允许自动退款
                        // Example: with option "1", orders with status 0 and then 3 give FAIL on
                        // the second; with any other value only a status of 5 fails.
                        if (orderStatus.Equals("1"))
                        {
                            //不允许退款已处理订单
                            if (operatorStatusID != 0 && operatorStatusID != 6)
                            {
                                item.CallStatus = "FAIL";
                                break;
                            }
                        }
                        else
                        {
                            if (operatorStatusID == 5)                                  //零售单已发货
                            {
                                item.CallStatus = "FAIL";
                                break;
                            }
                        }
                    }

                    // The lock check applies only when no order failed, so a blocking status
                    // outranks a lock; & on bools gives the same result as && here.
                    if (item.CallStatus != "FAIL" & isLock & bLock)
                    {
                        item.UploadStatus = 2;                        //1为正常上传
                        item.CallStatus = "";
                        item.UploadMsg = "零售订单已锁定";
                    }
                }

                //调用取消发货接口
                if (item.CallStatus == "FAIL")
                {
                    // Every FAIL is recorded with the shipped message, including orders rejected
                    // for being processed under option "1".
                    item.UploadStatus = 3;
                    item.UploadMsg = "零售订单已发货";
                }
                // The endpoint is called only when neither skip status (2 or 3) was set.
                if (item.UploadStatus != 2 & item.UploadStatus != 3)
                {
                    string json, requestJson;
                    // requestJson comes back through the out parameter so the log can hold both
                    // request and reply.
                    json = _apiClient.OnlineReturnReturn(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx.PlatformCode, item.RefundId, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), string.Empty, string.Empty, out requestJson);
                    Log.SaveLog("请求更新线上退货状态报文：", "请求：" + requestJson + "\n 返回：" + json);

                    var jobject = JsonConvert.DeserializeObject(json) as JObject;
                    // A reply without a code key counts as success; only a code other than "0" is
                    // a failure, and its message is stored.
                    if (jobject["code"] != null && jobject["code"].ToString() != "0")
                    {
                        item.UploadStatus = 3;
                        item.UploadMsg = ConvertService.ConvertToString(jobject["message"]);
                    }
                    else
                    {
                        item.UploadStatus = 1;
                        item.UploadMsg = "取消发货消息发送成功";
                    }
                }
                // A log row is saved for every refund processed, whatever its outcome.
                _dalKS2_OnlineRefund.SaveSendGoodsCancelLog(item);
            }
            return result;
        }
    }
}
