/*
 * Reports how platform refund requests were handled back to the platform's AG send-goods-cancel
 * API. Cancel first refreshes refunds through RefundTaobao.Download and goes on only when that
 * returns a Code of 1 or more. ExecAG then reads the pending AG refunds from KS2_OnlineRefund and
 * checks each linked retail order's operator status and lock flag against two options. It calls
 * the API with SUCCESS or FAIL and saves one KS2_SendGoodsCancelLog per refund with the outcome.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.Linq;
using System.Text;
using CommonExtend;
using Kingshop.Api.Taobao;
using Kingshop.Dal;
using Kingshop.Entity;
using Top.Api.Response;
using Torvoza.Core;
using ConvertService = Torvoza.Core.ConvertService;

namespace Kingshop.Api
{
    /// <summary>
    /// 退货自动审核接口
    /// </summary>
    public class SendGoodsCancelTaobao : IApi.ISendGoodsCancel
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly RefundTaobao _refundTaobao;
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();
        /// <summary>
        /// 构 造 函 数
        /// </summary>
        public SendGoodsCancelTaobao(KSCustomerEx item)
        {
            _ksCustomerEx = item;
            _apiClient = new ApiClient(item);
            _refundTaobao = new RefundTaobao(item);
        }

        /// <summary>
        /// 发货取消接口
        /// </summary>
        public ApiResult Cancel()
        {
            ApiResult apiResult = new ApiResult();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始执行AG[{1}]淘宝平台", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID));
            try
            {
                // A failed refund download is returned unchanged and AG is skipped; the finally
                // block still writes the text log.
                apiResult = _refundTaobao.Download();
                if (apiResult.Code < 1)
                {
                    return apiResult;
                }
                apiResult = ExecAG();
                sb.AppendLine(string.Format("[{0}]AG执行完成", Utils.DateTimeNowString(), ""));
                // Code is set to 1 whatever ExecAG returned; only an exception, such as a
                // non-numeric ID inside ExecAG, yields -1.
                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                apiResult.Code = -1; apiResult.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]AG执行异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                sb.AppendLine(string.Format("[{0}]结束执行AG", Utils.DateTimeNowString()));
                sb.AppendLine();
                sb.AppendLine();
                Log.SaveLog(sb.ToString());
            }
            return apiResult;
        }

        /// <summary>
        /// 执行AG操作
        /// </summary>
        public ApiResult ExecAG()
        {
            ApiResult result = new ApiResult();
            result.Code = 1;

            #region AG不重试异常处理,直接更新上传状态为不可用
            // A response whose ErrCode or SubErrCode appears in this list is saved as NotAvailable
            // instead of Fail.
            List<string> list = new List<string>(new string[]{
                "isp.top-mapping-parse-error"});
            list.Add("isp.top-remote-connection-timeout");
            list.Add("invalid-sessionkey");
            list.Add("Remote service error");
            list.Add("Invalid signature");
            list.Add("Invalid argumentsRemote service error");
            list.Add("SYSTEM_ERROR");
            list.Add("TASK_NOT_FOUND");
            #endregion

            DataTable AGTable = _dalKS2_OnlineRefund.GetAGRefund(_ksCustomerEx.KSCustomer_ID);

            // Both options are read once per run: a value of "1" in the first selects the stricter
            // operator-status rule below, and the second turns the lock check on.
            string IsAgRefundOrderOperatorStatus = ConvertService.ConvertToString(new KS2_Options().GetOptionsData("KS_AgProcessedOrderNotAllowAutoRefund"));
            bool blnLocked = ConvertService.ConvertToBool(new KS2_Options().GetOptionsData("KS_AgLockedOrderNotAllowAutoRefund"));

            foreach (DataRow dr in AGTable.Rows)
            {
                KS2_SendGoodsCancelLog log = new KS2_SendGoodsCancelLog();
                log.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
                log.RefundId = ConvertService.ConvertToString(dr["RefundId"]);
                log.EOrderID = ConvertService.ConvertToString(dr["EOrderID"]);
                log.EOrderGoodsID = ConvertService.ConvertToString(dr["EOrderGoodsID"]);
                log.CreateTime = DateTime.Now;
                log.LastUploadTime = DateTime.Now;
                // Each refund starts as SUCCESS; the retail-order checks below may change it to
                // FAIL, which still calls the API, or clear it and mark it NotExist, which skips
                // the call.
                log.CallStatus = "SUCCESS";

                //根据订单和订单明细获取零售订单信息
                DataSet dsRetailOrder = _dalKS2_OnlineRefund.GetRetailOrderByEOrderGoodsID(_ksCustomerEx.KSCustomer_ID, log.EOrderGoodsID);
                if (dsRetailOrder.Tables[0].Rows.Count == 0)
                {
                    // With no linked retail order, no API call is made and only the log is saved.
                    log.UploadStatus = (short)UploadStatus.NotExist;
                    log.CallStatus = "";
                    log.UploadMsg = "没有相关联的订单数据";
                }
                else
                {
                    #region 判断零售单是否已发货或被锁定
                    bool IsLock = false;
                    // Rows are scanned until the first one that breaks the status rule: with
                    // option "1" any status other than 0 or 6 fails, otherwise only status 5
                    // fails. RetailOrderID and IsLock reflect only the rows read up to that point.
                    foreach (DataRow dr1 in dsRetailOrder.Tables[0].Rows)
                    {
                        log.RetailOrderID = ConvertService.ConvertToString(dr1["RetailOrderID"]);
                        int OperatorStatusID = ConvertService.ConvertToInt(dr1["OperatorStatusID"]);

                        IsLock = IsLock || ConvertService.ConvertToBool(dr1["IsLock"]);
                        if (IsAgRefundOrderOperatorStatus.Equals("1"))
                        {
                            if (OperatorStatusID != 0 && OperatorStatusID != 6)
                            {
                                log.CallStatus = "FAIL";
                                break;
                            }
                        }
                        else
                        {
                            if (OperatorStatusID == 5)
                            {
                                log.CallStatus = "FAIL";
                                break;
                            }
                        }
                    }

                    // The lock matters only when the status check passed; a FAIL result takes
                    // precedence and is still reported to the platform.
                    if (log.CallStatus != "FAIL" && blnLocked && IsLock)
                    {
                        log.UploadStatus = (short)UploadStatus.NotExist;
                        log.CallStatus = "";
                        log.UploadMsg = "零售订单已锁定";
                    }
                    #endregion
                }
                // The NotExist cases set above skip the platform call and fall through to the save
                // at the end of the loop.
                if (log.UploadStatus != (short)UploadStatus.NotExist)
                {
                    #region 1 零售订单已发货      2  其他情况
                    // EOrderID and RefundId must be numeric. A parse failure throws out of the
                    // loop and stops the remaining refunds from being processed. A client error
                    // code above 0 is saved as Fail for this refund only.
                    ResultString res = _apiClient.AGSendGoodsCancel(long.Parse(log.EOrderID), null, long.Parse(log.RefundId),
                        log.CallStatus, null, null, null, null, null, null, _ksCustomerEx.SessionKey);
                    if (res.Code > 0)
                    {
                        log.UploadStatus = (short)UploadStatus.Fail;
                        log.UploadMsg = res.Message;
                        _dalKS2_OnlineRefund.SaveSendGoodsCancelLog(log);
                        // Skips the save at the end of the loop, because this path has already
                        // saved the log.
                        continue;
                    }
                    // The raw XML in res.Result is parsed into the typed response with the TOP SDK
                    // parser.
                    RdcAligeniusSendgoodsCancelResponse d = new Top.Api.Parser.TopXmlParser<RdcAligeniusSendgoodsCancelResponse>().Parse(res.Result);
                    if (d.IsError)
                    {
                        if (list.Contains(d.ErrCode) || list.Contains(d.SubErrCode))
                        {
                            log.UploadStatus = (short)UploadStatus.NotAvailable;
                        }
                        else
                        {
                            log.UploadStatus = (short)UploadStatus.Fail;
                        }

                        log.UploadMsg = res.Result;
                    }
                    else if (d.Result != null)
                    {
                        // Only an explicit Success from the platform marks the refund Success; an
                        // unsuccessful result is stored with its error code and text.
                        if (d.Result.Success)
                        {
                            log.UploadStatus = (short)UploadStatus.Success;
                            log.UploadMsg = "推送AG成功";
                        }
                        else
                        {
                            log.UploadStatus = (short)UploadStatus.NotAvailable;
                            log.UploadMsg = d.Result.ErrorCode + d.Result.ErrorInfo;
                        }
                    }
                    // A FAIL call status overrides the parsed outcome, so such a refund is saved
                    // as Fail with the shipped message even when the platform accepted the call.
                    if (log.CallStatus == "FAIL")
                    {
                        log.UploadStatus = (short)UploadStatus.Fail;
                        log.UploadMsg = "零售订单已发货";
                    }
                    #endregion
                }
                // Saves one log per refund on every path except the early client failure, which
                // has already saved.
                _dalKS2_OnlineRefund.SaveSendGoodsCancelLog(log);
            }

            // Always returns Code 1; the outcome for each refund is kept only in the saved logs.
            return result;
        }
    }
}
