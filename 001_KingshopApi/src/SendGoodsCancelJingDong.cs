/*
 * Automatically answers Jingdong refund applications for orders not yet shipped, for one customer
 * account. Cancel first downloads refund applications through RefundJingdong; only if that
 * succeeds does ExecOnlineReturn go through the pending refunds in the database. For each refund
 * it checks the linked retail orders against two option settings and reports a warehouse status
 * back through ApiClient. It then saves one log row for that refund. Cancel gathers progress and
 * any exception into one text log, which is saved in the finally block.
 */
using System.Text;
using Kingshop.Api.Jingdong;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Torvoza.Kingshop.Commons;
using CommonExtend;
using System;
using System.Data;

namespace Kingshop.Api
{
    public class SendGoodsCancelJingDong : ISendGoodsCancel
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();
        private readonly ApiClient _apiClient;
        private readonly RefundJingdong _refundJingdong;

        /// <summary>
        /// All three helpers are built from the same customer, so every download, query and
        /// platform call targets that one account.
        /// </summary>
        public SendGoodsCancelJingDong(KSCustomerEx item)
        {
            _ksCustomerEx = item;
            _apiClient = new ApiClient(item);
            _refundJingdong = new RefundJingdong(item);
        }

        public ApiResult Cancel()
        {
            ApiResult apiResult = new ApiResult();
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(string.Format("[{0}]开始执行未出库自动退款[{1}]京东平台", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                apiResult = _refundJingdong.DownloadRefundApply();
                // A Code below 1 returns the download result unchanged. The finally block still
                // runs, so the log is saved without the completion line.
                if (apiResult.Code < 1)
                    return apiResult;

                apiResult = ExecOnlineReturn();

                sb.AppendLine(string.Format("[{0}]未出库自动退款执行完成", Utils.DateTimeNowString(), ""));
                // Code is forced to 1 here. Results for each refund are kept only in the saved log
                // rows, not in the returned ApiResult.
                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                // An exception from either step ends the whole run. Refunds already handled keep
                // the log rows saved for them.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;

                sb.AppendLine(string.Format("[{0}]未出库自动退款执行异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine(string.Format("[{0}]结束执行未出库自动退款", Utils.DateTimeNowString()));
                sb.AppendLine();
                sb.AppendLine();
                Log.SaveLog(sb.ToString());
            }

            return apiResult;
        }

        public ApiResult ExecOnlineReturn()
        {
            var apiResult = new ApiResult();
            apiResult.Code = 1;
            // Each returned row supplies the RefundId and EOrderID columns read below.
            var refundIds = _dalKS2_OnlineRefund.GetAutoOnlineRefund(_ksCustomerEx.KSCustomer_ID);
            // When this option equals "1", the stricter rule on order state below applies.
            var optionValue = ConvertService.ConvertToString(new KS2_Options().GetOptionsData("KS_AgProcessedOrderNotAllowAutoRefund"));
            // When true, a refund whose retail orders include a locked order is skipped without
            // calling the platform.
            var lockIsRefund = ConvertService.ConvertToBool(new KS2_Options().GetOptionsData("KS_AgLockedOrderNotAllowAutoRefund"));
            foreach (DataRow refundId in refundIds.Rows)
            {
                // A log starts as SUCCESS. UploadStatus 1 means reported, 2 means skipped without
                // a call, and 3 means the call failed or the refund was refused.
                var apilog = new KS2_SendGoodsCancelLog
                                    {
                                        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                                        RefundId = ConvertService.ConvertToString(refundId["RefundId"]),
                                        EOrderID = ConvertService.ConvertToString(refundId["EOrderID"]),
                                        CreateTime = DateTime.Now,
                                        LastUploadTime = DateTime.Now,
                                        CallStatus = "SUCCESS"
                                    };

                var orders = _dalKS2_OnlineRefund.GetRetailOrderByEOrderID(_ksCustomerEx.KSCustomer_ID, apilog.EOrderID);
                if (orders.Tables[0].Rows.Count == 0)
                {
                    apilog.UploadStatus = 2;
                    apilog.CallStatus = "";
                    apilog.UploadMsg = "没有相关联的订单数据";
                }
                else
                {
                    var islock = false;
                    foreach (DataRow order in orders.Tables[0].Rows)
                    {
                        // RetailOrderID ends up as the last order looked at: either the one that
                        // caused the break or the final row.
                        apilog.RetailOrderID = ConvertService.ConvertToString(order["RetailOrderID"]);
                        //订单处理状态不为待处理或已拣货，则不能再使用售后服务
                        var opstateid = ConvertService.ConvertToInt(order["OperatorStatusID"]);
                        // The lock flag builds up only over the orders examined before any break.
                        islock = islock || ConvertService.ConvertToBool(order["IsLock"]);

                        if (optionValue.Equals("1"))
                        {
                            // Under the strict option, only states 0 and 6 pass. For example,
                            // state 5 or 3 fails. Without that option, only state 5 fails.
                            if (opstateid != 0 && opstateid != 6)
                            {
                                apilog.CallStatus = "FAIL";
                                break;
                            }
                        }
                        else
                        {
                            if (opstateid == 5)
                            {
                                apilog.CallStatus = "FAIL";
                                break;
                            }
                        }
                    }
                    // A lock is checked only when no order failed. A refused refund is still
                    // reported to the platform even if its order is locked.
                    if (apilog.CallStatus != "FAIL" && lockIsRefund && islock)
                    {
                        apilog.UploadStatus = 2;
                        apilog.CallStatus = "";
                        apilog.UploadMsg = "零售订单已锁定";
                    }
                }

                if (apilog.UploadStatus != 2)
                {
                    // "1" is sent for SUCCESS and "2" for FAIL, which tells the platform whether
                    // the refund may go ahead.
                    var json = _apiClient.UpdateWarehouseStatus(apilog.EOrderID, apilog.RefundId,
                                                                apilog.CallStatus == "SUCCESS" ? "1" : "2");
                    // 解析json           
                    var jsonret = UstomConvert.JsonToAnonymousType(json, new
                    {
                        jingdong_pop_afs_soa_refundapply_updateWarehouseStatus_responce = new
                        {
                            returnType = new
                            {
                                success = false,
                                errorCode = "",
                                errorMsg = ""
                            }
                        }
                    });
                    // A reply that cannot be parsed, has success false, or has any errorCode other
                    // than "0000" counts as failure. The raw reply or the code plus message is
                    // stored.
                    if (jsonret == null || jsonret.jingdong_pop_afs_soa_refundapply_updateWarehouseStatus_responce.returnType.success == false ||
                        jsonret.jingdong_pop_afs_soa_refundapply_updateWarehouseStatus_responce.returnType.errorCode != "0000")
                    {
                        apilog.UploadStatus = 3;
                        apilog.UploadMsg = jsonret == null ? json : jsonret.jingdong_pop_afs_soa_refundapply_updateWarehouseStatus_responce.returnType.errorCode + jsonret.jingdong_pop_afs_soa_refundapply_updateWarehouseStatus_responce.returnType.errorMsg;
                    }
                    else
                    {
                        apilog.UploadStatus = 1;
                        apilog.UploadMsg = "更新出库状态成功";
                    }
                    // FAIL overrides the call's outcome, even a successful one, so the log records
                    // the refund as refused because the order was shipped.
                    if (apilog.CallStatus == "FAIL")
                    {
                        apilog.UploadStatus = 3;
                        apilog.UploadMsg = "零售订单已发货";
                    }
                }

                // Every refund row is logged, whichever branch it took.
                _dalKS2_OnlineRefund.SaveSendGoodsCancelLog(apilog);
            }
            return apiResult;
        }

    }
}
