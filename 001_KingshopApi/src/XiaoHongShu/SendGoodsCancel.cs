/*
 * Runs automatic refunds for one Xiaohongshu store. Cancel first calls DownloadRefundStatus on the
 * Refund helper and stops if that reports a Code below 1. Otherwise ExecOnlineReturn takes the
 * pending refund rows from the data layer and checks each one's linked retail orders against two
 * option flags. Where a refund is allowed, it asks the platform to approve a direct refund, and it
 * saves one log row per refund. Cancel gathers a text log along the way and saves it in its
 * finally block, so every outcome gets logged.
 */
using System;
using System.Text;
using Torvoza.Kingshop.Commons;
using Kingshop.Entity;
using Kingshop.Dal;
using System.Data;
using CommonExtend;

namespace Kingshop.Api.XiaoHongShu
{
    /// <summary>
    /// 小红书自动退款
    /// </summary>
    public class SendGoodsCancel : Kingshop.IApi.ISendGoodsCancel
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly XhsClient2 _apiClient;
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();
        private readonly Refund _refundXiaoHongShu;

        /// <summary>
        /// The API client and the Refund helper are both built from the same customer record, so
        /// one instance serves only that store.
        /// </summary>
        public SendGoodsCancel(KSCustomerEx item)
        {
            _ksCustomerEx = item;
            _apiClient = new XhsClient2(item.KSCustomer_ID);
            _refundXiaoHongShu = new Refund(item);
        }

        public ApiResult Cancel()
        {
            ApiResult result = new ApiResult();
            StringBuilder sbLog = new StringBuilder();
            sbLog.AppendLine(string.Format("[{0}]开始执行小红书自动退款[{1}]{2}平台", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, _ksCustomerEx.PlatformCode));

            try
            {
                // A Code below 1 from the status download is returned as it is and no refunds run;
                // the finally block still saves the log.
                result = _refundXiaoHongShu.DownloadRefundStatus();
                if (result.Code < 1)
                {
                    return result;
                }

                result = ExecOnlineReturn();

                sbLog.AppendLine(string.Format("[{0}]自动退款执行完成", Utils.DateTimeNowString(), ""));
                // The result of ExecOnlineReturn is overwritten with Code 1; per-refund outcomes
                // are kept in the saved log rows, not in this result.
                result.Code = 1;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the platform call inside the refund loop,
                // ends up here, so refund rows after the failing one are not processed in this
                // call.
                result.Code = -1;
                result.Msg = ex.Message;
                sbLog.AppendLine(string.Format("[{0}]自动退款执行异常", Utils.DateTimeNowString()));
                sbLog.AppendLine(ex.Message);
                sbLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                sbLog.AppendLine(string.Format("[{0}]结束执行自动退款", Utils.DateTimeNowString()));
                sbLog.AppendLine();
                sbLog.AppendLine();
                Log.SaveLog(sbLog.ToString());
            }

            return result;
        }

        public ApiResult ExecOnlineReturn()
        {
            ApiResult result = new ApiResult { Code = 1 };

            // The table rows must supply RefundId, EOrderID and EOrderGoodsID, which are read into
            // each log item below.
            DataTable table = _dalKS2_OnlineRefund.GetAutoOnlineRefund(_ksCustomerEx.KSCustomer_ID);

            //是否允许已收货的零售单自动退款
            string KS_AgProcessedOrderNotAllowAutoRefund = ConvertService.ConvertToString(new KS2_Options().GetOptionsData("KS_AgProcessedOrderNotAllowAutoRefund"));
            bool KS_AgLockedOrderNotAllowAutoRefund = ConvertService.ConvertToBool(new KS2_Options().GetOptionsData("KS_AgLockedOrderNotAllowAutoRefund"));
            foreach (DataRow dr in table.Rows)
            {
                // CallStatus starts as SUCCESS; the order checks below can lower it to FAIL, or
                // clear it to empty when UploadStatus becomes 2.
                KS2_SendGoodsCancelLog item = new KS2_SendGoodsCancelLog
                {
                    KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                    RefundId = ConvertService.ConvertToString(dr["RefundId"]),
                    EOrderID = ConvertService.ConvertToString(dr["EOrderID"]),
                    EOrderGoodsID = ConvertService.ConvertToString(dr["EOrderGoodsID"]),
                    CreateTime = DateTime.Now,
                    LastUploadTime = DateTime.Now,
                    CallStatus = "SUCCESS",
                };

                //获取这个申请的零售单订单状态
                DataSet dsOrderInfo = _dalKS2_OnlineRefund.GetRetailOrderByEOrderGoodsID(_ksCustomerEx.KSCustomer_ID, item.EOrderGoodsID);
                // With no retail order found, the item gets UploadStatus 2 and the platform is
                // never called for it.
                if (dsOrderInfo.Tables[0].Rows.Count == 0)
                {
                    item.UploadStatus = 2;//上传失败
                    item.CallStatus = "";
                    item.UploadMsg = "没有相关联的订单数据";
                }
                else
                {
                    bool lock_flag = false; //是否锁定订单

                    // Several retail orders can match one EOrderGoodsID. RetailOrderID keeps the
                    // last row examined, and lock_flag ORs IsLock over those rows. If no row
                    // fails, every row is scanned, so the lock check sees all of them.
                    foreach (DataRow drOrder in dsOrderInfo.Tables[0].Rows)
                    {
                        item.RetailOrderID = ConvertService.ConvertToString(drOrder["RetailOrderID"]);
                        int OperatorStatusID = ConvertService.ConvertToInt(drOrder["OperatorStatusID"]);
                        lock_flag = lock_flag || ConvertService.ConvertToBool(drOrder["IsLock"]);

                        if (KS_AgProcessedOrderNotAllowAutoRefund.Equals("1")) //零售单已收货，则不允许自动退款
                        {
                            // With the option set to "1", a status of 3 fails while 0 or 6 pass;
                            // with any other option value, the same status 3 passes because only 5
                            // fails.
                            if (OperatorStatusID != 0 && OperatorStatusID != 6) //只能是创建、已确认
                            {
                                item.CallStatus = "FAIL";
                                break;
                            }
                        }
                        else
                        {
                            if (OperatorStatusID == 5)
                            {
                                item.CallStatus = "FAIL";
                                break;
                            }
                        }

                    }

                    // The lock rule runs only when no status rule has failed, so a FAIL takes
                    // precedence and leads to UploadStatus 3 rather than 2.
                    if (item.CallStatus != "FAIL" && KS_AgLockedOrderNotAllowAutoRefund && lock_flag) //订单已锁定，则不允许自动退款
                    {
                        item.UploadStatus = 2;//上传失败
                        item.CallStatus = "";
                        item.UploadMsg = "零售订单已锁定";
                    }
                }

                #region 退款不能执行
                // Every FAIL gets this message, whichever status rule caused it.
                if (item.CallStatus == "FAIL")
                {
                    item.UploadStatus = 3;
                    item.UploadMsg = "零售订单已发货";
                }
                #endregion

                #region 上传退款到平台
                // Only items still marked as neither 2 nor 3 reach the platform; UploadStatus 1
                // records success and 3 records a rejection.
                if (item.UploadStatus != 2 && item.UploadStatus != 3)
                {
                    BaseModel otherResult = _apiClient.AuditAfterSaleReturns(item.RefundId, OperationType.AGREE_DIRECT_REFUND);
                    if (!otherResult.success)
                    {
                        item.UploadStatus = 3;
                        // The error code and message are joined with no separator.
                        item.UploadMsg = otherResult.error_code + otherResult.error_msg;
                    }
                    else
                    {
                        item.UploadStatus = 1;
                        item.UploadMsg = "同意直接退款成功";
                    }
                }
                #endregion


                // A log row is saved for every refund row, including the ones that were skipped or
                // that failed.
                _dalKS2_OnlineRefund.SaveSendGoodsCancelLog(item);
            } //end foreach

            return result;
        }


    }
}
