/*
 * Pulls one Taobao shop's refund records from the RDS store through the Taobao ApiClient and keeps
 * only the latest version of each refund. It stores them either through an optional plugin or
 * straight into the online refund table. Download picks a time window from the saved RefundExpey
 * option, GetOnlineRefund pages through each refund status, and ModelToDr merges every parsed
 * reply into one shared DataTable; the window end is then saved as the next start. The remaining
 * methods handle intent refunds: GetGrandSaleOptions checks the configured sale window,
 * DownAgIntentRefund pages intent refunds into storage and then reports processing states through
 * UpdateIntentRefundStatus, and the two Tmc methods register the shop's session and add it to a
 * message group.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingshop.Dal;
using Kingshop.Entity;
using Torvoza.Core;
using Top.Api.Parser;
using CommonExtend;
using System.Reflection;
using Top.Api.Response;

namespace Kingshop.Api
{
    /// <summary>
    /// 退单接口
    /// </summary>
    public class RefundTaobao : Kingshop.IApi.IRefund
    {
        private readonly Kingshop.Entity.KSCustomerEx _ksCustomerEx;
        private readonly Kingshop.Api.Taobao.ApiClient _apiClient;
        private readonly GoodsTaobao _goodsTaobao;
        private readonly KS2_OnlineRefund _dalKS2_OnlineRefund = new KS2_OnlineRefund();
        /// <summary>
        /// Download uses this both to read and to write the RefundExpey time, which links one
        /// download window to the next.
        /// </summary>
        private Kingshop.Dal.KS2_Options dalKS2_Options = new Kingshop.Dal.KS2_Options();
        /// <summary>
        /// The API client and the GoodsTaobao helper are built from the same customer record. The
        /// helper is used only to turn a refund's item and SKU into a local barcode.
        /// </summary>
        public RefundTaobao(Kingshop.Entity.KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new Kingshop.Api.Taobao.ApiClient(ksCustomerEx);
            _goodsTaobao = new GoodsTaobao(ksCustomerEx);
        }

        /// <summary>
        /// 下载
        /// </summary>
        /// <returns></returns>
        public Kingshop.Entity.ApiResult Download()
        {
            Kingshop.Entity.ApiResult apiResult = new Kingshop.Entity.ApiResult();
            StringBuilder logBuilder = new StringBuilder();

            DateTime dtFrom;
            string strOptions = dalKS2_Options.GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.RefundExpey);
            // With no saved time, or one that does not parse, the window covers the last five
            // days. Otherwise it starts 12 minutes before the last saved end, so consecutive
            // windows overlap by 12 minutes.
            if (string.IsNullOrWhiteSpace(strOptions) || !strOptions.ConvertToDateTime().HasValue)
            {
                dtFrom = DateTime.Now.AddDays(-5);
            }
            else
            {
                dtFrom = strOptions.ConvertToDateTime().Value.AddMinutes(-12);
            }
            DateTime dtTo = DateTime.Now;
            logBuilder.AppendLine(string.Format("[{0}]开始下载店铺[{1}]淘宝平台退款单,开始时间：{2} 结束时间:{3}"
                , Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, dtFrom.ToString("yyyy-MM-dd HH:mm:ss"), dtTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                DataTable dtOnlineRefund = GetOnlineRefund(dtFrom, dtTo);
                //有插件时由插件保存线上售后单并处理售后单相关表，否则只保存到线上售后单表
                object refundOrderObj = null;
                MethodInfo refundOrderMethodInfo = null;
                int count = 0;
                // CreatePluginInstance looks up the named type and method. When both are found,
                // the plugin receives the shop and the full table, and its return value becomes
                // the count.
                if (Tool.CreatePluginInstance("KingshopService.Plugin.Api.RefundOrder,KingshopService.Plugin.Api", "SaveOnlineRefundAndAfter", out refundOrderObj, out refundOrderMethodInfo))
                {
                    count = refundOrderMethodInfo.Invoke(refundOrderObj, new object[] { _ksCustomerEx, dtOnlineRefund }).ConvertToInt();
                }
                else
                {
                    // Without the plugin, an empty table saves nothing and leaves count at 0.
                    if (dtOnlineRefund != null && dtOnlineRefund.Rows.Count > 0)
                    {
                        _dalKS2_OnlineRefund.SaveOnlineRefund(dtOnlineRefund);
                        count = dtOnlineRefund.Rows.Count;
                    }
                }

                // The end time is saved only after the rows were stored. An exception skips this
                // line, so the next run starts again from the same saved point.
                dalKS2_Options.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.RefundExpey, dtTo.ToString("yyyy-MM-dd HH:mm:ss"));
                logBuilder.AppendLine(string.Format("[{0}]共下载{1}个退款单", Utils.DateTimeNowString(), count));

                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                // A failure returns Code -1 with the exception message, and the message and stack
                // trace go into the same log entry.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                logBuilder.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                logBuilder.AppendLine(ex.Message);
                logBuilder.AppendLine(ex.StackTrace);
            }
            finally
            {
                logBuilder.AppendLine();
                logBuilder.AppendLine();
                // The log is written once, in finally, so success and failure each produce a
                // single entry holding every line built above.
                CommonExtend.Log.SaveLog(logBuilder.ToString());
            }
            return apiResult;
        }

        #region 本地函数
        /// <summary>
        /// 获取线上退单数据
        /// </summary>
        /// <param name="timeForm"></param>
        /// <param name="timeTo"></param>
        private DataTable GetOnlineRefund(DateTime timeForm, DateTime timeTo)
        {
            DataTable dtOnlineRefund = _dalKS2_OnlineRefund.GetOnlinRefundEmpty();

            // Each status is queried separately, with a count first. A refund seen under several
            // statuses still ends up as a single row, because ModelToDr keeps one row per
            // RefundId.
            string[] statusArr = { "WAIT_SELLER_AGREE", "WAIT_BUYER_RETURN_GOODS", "WAIT_SELLER_CONFIRM_GOODS", "SUCCESS", "CLOSED" };
            foreach (string status in statusArr)
            {
                int refundCount = _apiClient.GetRDSRefundCount(_ksCustomerEx.SellerNo, timeForm, timeTo, status);
                if (refundCount == 0)
                    continue;

                int updPageNo = 1;
                int updPageSize = 50;
                // Pages of 50 are fetched until pageNo * pageSize reaches the count. For 120
                // refunds, pages 1, 2 and 3 are read, and the loop stops after page 3 because 150
                // >= 120.
                while (true)
                {
                    DataSet dsOnlineRefund = _apiClient.GetRDSRefund(_ksCustomerEx.SellerNo, timeForm, timeTo, updPageNo, updPageSize, status, _ksCustomerEx.SessionKey);

                    foreach (DataRow dataRow in dsOnlineRefund.Tables[0].Rows)
                    {
                        // Each RDS row holds the raw JSON reply in jdp_response. Replies without a
                        // Refund object are skipped.
                        RefundGetResponse response = new TopJsonParser<RefundGetResponse>().Parse(dataRow["jdp_response"].ToString());
                        if (response.Refund == null)
                            continue;

                        ModelToDr(dtOnlineRefund, response);
                    }

                    if (updPageNo * updPageSize >= refundCount)
                        break;
                    updPageNo++;
                }
            }

            return dtOnlineRefund;
        }

        /// <summary>
        /// Adds one refund to the table and keeps at most one row per RefundId.
        /// </summary>
        public void ModelToDr(DataTable dtOnlineRefund, RefundGetResponse response)
        {
            DataRow[] drales = dtOnlineRefund.AsEnumerable().Where(a => a["RefundId"].ConvertToInt64() == response.Refund.RefundId).ToArray();
            DateTime model = Torvoza.Core.ConvertService.ConvertToDateTime(response.Refund.Modified);
            // When a row with the same RefundId exists, the one with the later Modified time wins,
            // and on equal times the incoming one replaces it. For example, existing 10:00 and
            // incoming 10:05 remove the old row and add the new one; existing 10:05 and incoming
            // 10:00 change nothing.
            if (drales.Length > 0)
            {
                //如果已有记录的修改时间不大于传过来的数据时间，则删除之前的，取最新的一条
                DateTime serverModel = Torvoza.Core.ConvertService.ConvertToDateTime(drales[0]["Modified"]);
                if (serverModel <= model)
                {
                    dtOnlineRefund.Rows.Remove(drales[0]);
                }
                else
                {
                    return;
                }
            }
            DataRow dataRow = dtOnlineRefund.NewRow();

            dataRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
            dataRow["RefundId"] = response.Refund.RefundId;
            dataRow["EOrderID"] = response.Refund.Tid;
            dataRow["EOrderGoodsID"] = response.Refund.Oid;
            dataRow["Status"] = response.Refund.Status;
            dataRow["Created"] = response.Refund.Created.ConvertToDateTime();
            dataRow["Modified"] = response.Refund.Modified.ConvertToDateTime();

            string skuNoID = string.Empty; //SKU中的“商家编码”属性
            // A SKU containing '|' is cut at the first '|', and only the part before it is used
            // for the barcode lookup. SkuId below still stores the whole string, and a null SKU is
            // passed on as null.
            if (response.Refund.Sku != null && response.Refund.Sku.Contains("|"))
            {
                skuNoID = response.Refund.Sku.Split('|')[0];
            }
            else
            {
                skuNoID = response.Refund.Sku;
            }
            dataRow["Barcode"] = _goodsTaobao.GetBarcodeBySkuID(response.Refund.NumIid.ToString(), skuNoID);

            dataRow["Num"] = response.Refund.Num;
            dataRow["Numiid"] = response.Refund.NumIid;
            dataRow["SkuId"] = response.Refund.Sku;
            dataRow["RefundFee"] = response.Refund.RefundFee.ConvertToDecimal();
            dataRow["CompanyName"] = response.Refund.CompanyName;
            dataRow["RefundPhase"] = response.Refund.RefundPhase;
            dataRow["RefundVersion"] = response.Refund.RefundVersion;
            dataRow["ExpressNo"] = response.Refund.Sid;
            dataRow["Reason"] = response.Refund.Reason;
            dataRow["Description"] = response.Refund.Desc;
            dataRow["AlipayNo"] = response.Refund.AlipayNo;
            dataRow["BuyerNo"] = response.Refund.BuyerNick;
            dataRow["BuyerOpenId"] = response.Refund.BuyerOpenId;
            dataRow["SellerNick"] = response.Refund.SellerNick;
            dataRow["Cs_status"] = response.Refund.CsStatus;
            // Without a return time, the column keeps the new row's default value.
            if (response.Refund.GoodReturnTime != null)
            {
                dataRow["GoodReturnTime"] = response.Refund.GoodReturnTime.ConvertToDateTime();
            }
            dataRow["GoodStatus"] = response.Refund.GoodStatus;
            dataRow["HasGoodReturn"] = response.Refund.HasGoodReturn;
            dataRow["OrderStatus"] = response.Refund.OrderStatus;
            dataRow["Payment"] = response.Refund.Payment.ConvertToDecimal();
            dataRow["Price"] = response.Refund.Price.ConvertToDecimal();
            dataRow["TotalFee"] = response.Refund.TotalFee.ConvertToDecimal();
            dataRow["ShippingType"] = response.Refund.ShippingType;
            dtOnlineRefund.Rows.Add(dataRow);
        }
        #endregion

        #region 五折预售

        /// <summary>
        /// Downloads intent refunds for the given period in pages of 50 and saves each page as it
        /// arrives, so pages saved before a failure stay stored.
        /// </summary>
        public Kingshop.Entity.ApiResult DownAgIntentRefund(DateTime dtBegin, DateTime dtEnd)
        {
            ApiResult apiResult = new ApiResult();
            apiResult.Code = 1;
            CommonExtend.Log.SaveLog("DownAgIntentRefund", "开始获取退款意向单");
            try
            {
                //获取退款数量
                ResultObject resultCount = _apiClient.GetIntentRefundCount(dtBegin, dtEnd, _ksCustomerEx.SellerNo);
                // A Code above zero from the count call means failure. It is only logged, and the
                // method returns with Code still 1.
                if (resultCount.Code > 0)
                {
                    CommonExtend.Log.SaveLog("DownAgIntentRefund", string.Format("退款意向单下载异常:" + resultCount.Message));
                    return apiResult;
                }

                int count = resultCount.Result.ConvertToInt();
                if (count == 0)
                {
                    CommonExtend.Log.SaveLog("DownAgIntentRefund", "未获取到退款意向单");
                    return apiResult;
                }

                //获取退单数据
                int updPageNo = 1;
                int updPageSize = 50;
                while (true)
                {
                    ResultDataSet result = _apiClient.GetIntentRefundData(dtBegin, dtEnd, _ksCustomerEx.SellerNo, updPageNo, updPageSize);
                    // A failing page throws, and the catch below turns that into Code -1.
                    if (result.Code > 0)
                    {
                        throw new Exception(result.Message);
                    }

                    new KS2_OnlineRefund().SaveGrandSaleOrder(result.Result, _ksCustomerEx.KSCustomer_ID);

                    // Uses the same stop rule as GetOnlineRefund: the loop ends once pageNo * 50
                    // covers the count.
                    if (updPageNo * updPageSize >= count)
                        break;
                    updPageNo++;
                }
                CommonExtend.Log.SaveLog("DownAgIntentRefund", string.Format("共下载{0}条退款意向单", count));
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                CommonExtend.Log.SaveLog("DownAgIntentRefund", string.Format("退款意向单下载异常:" + ex.ToString()));
            }
            finally
            {
                // finally runs on every exit, including the early returns above, so processing
                // states are sent back even when nothing was downloaded.
                UpdateIntentRefundStatus();
            }
            return apiResult;
        }

        /// <summary>
        /// 获取下载RDS选项
        /// </summary>
        /// <returns></returns>
        public bool GetGrandSaleOptions()
        {
            // Returns true only when the options hold GrandSaleBeginTime or GrandSaleEndTime and
            // the current time lies within whichever bounds parse. A bound that is empty or does
            // not parse sets no limit. A missing table, no rows, or any exception gives false.
            try
            {
                ResultDataSet result = _apiClient.GetOptions("");
                DataSet ds = result.Result;
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    DataTable dt = ds.Tables[0];
                    DataRow[] dr = null;
                    string strBeginTime = null;
                    string strEndTime = null;
                    // Each option is found by its Name, and its value is read from the Data column
                    // of the first match.
                    dr = dt.Select("Name='GrandSaleBeginTime'");
                    if (dr != null && dr.Length > 0)
                    {
                        strBeginTime = dr[0]["Data"].ConvertToString();
                    }
                    dr = dt.Select("Name='GrandSaleEndTime'");
                    if (dr != null && dr.Length > 0)
                    {
                        strEndTime = dr[0]["Data"].ConvertToString();
                    }

                    if (strBeginTime == null && strEndTime == null)
                    {
                        CommonExtend.Log.SaveLog("下载RDS选项GetGrandSaleOptions", "未下载到GrandSaleBeginTime和GrandSaleEndTime选项");
                        return false;
                    }

                    // Both values are stored before the time check, even when one of them is null.
                    new KS2_Options().SaveSystemOptions("GrandSaleBeginTime", strBeginTime);
                    new KS2_Options().SaveSystemOptions("GrandSaleEndTime", strEndTime);

                    //判断当前时间大于等于GrandSaleBeginTime开始时间，正式下载退款单
                    if (!string.IsNullOrEmpty(strBeginTime))
                    {
                        DateTime dtBeginTime = DateTime.Now;
                        if (DateTime.TryParse(strBeginTime, out dtBeginTime))
                        {
                            // For example, a begin time of tomorrow returns false here, while a
                            // begin of yesterday with an end of tomorrow reaches true.
                            if (dtBeginTime > DateTime.Now)
                            {
                                CommonExtend.Log.SaveLog("下载RDS选项GetGrandSaleOptions", "未到GrandSaleBeginTime开始时间，不下载退款意向单");
                                return false;
                            }
                        }
                    }
                    //判断当前时间小于GrandSaleEndTime结束时间，正式下载退款单
                    if (!string.IsNullOrEmpty(strEndTime))
                    {
                        DateTime dtEndTime = DateTime.Now;
                        if (DateTime.TryParse(strEndTime, out dtEndTime))
                        {
                            if (dtEndTime < DateTime.Now)
                            {
                                CommonExtend.Log.SaveLog("下载RDS选项GetGrandSaleOptions", "已过GrandSaleEndTime结束时间，不下载退款意向单");
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("下载RDS选项GetGrandSaleOptions", "下载RDS选项失败:" + ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// 回传处理状态
        /// </summary>
        public void UpdateIntentRefundStatus()
        {
            // Sends the processing state of each stored intent refund back to the platform and
            // records, row by row, whether it was accepted. Exceptions are logged and not
            // rethrown, so the finally in DownAgIntentRefund is not interrupted.
            try
            {
                //获取操作指令状态不为成功的退款意向单
                DataSet ds = _dalKS2_OnlineRefund.GetDeliveryStaticGrandSaleOrder("");
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {

                        long tid = row["Tid"].ConvertToInt64();
                        long oid = row["Oid"].ConvertToInt64();
                        //状态值1：触发处理 2：取消处理 
                        long status = (row["OperatorStatusID"].ConvertToInt() >= 5 || row["OrderStatusID"].ConvertToInt() >= 4) ? 2 : 1;
                        string sessionKey = row["SessionKey"].ConvertToString();
                        //回传处理状态
                        ResultString result = _apiClient.UpdateOrderMsg(tid, oid, status, sessionKey);
                        // A transport failure ends the whole loop, so later rows are not sent in
                        // this run.
                        if (result.Code > 0)
                        {
                            CommonExtend.Log.SaveLog("回传处理状态UpdateIntentRefundStatus", "回传处理状态失败:" + result.Message);
                            return;
                        }
                        RdcAligeniusOrdermsgUpdateResponse response = new TopXmlParser<RdcAligeniusOrdermsgUpdateResponse>().Parse(result.Result);
                        // A rejection from the platform is stored for that row with its error code
                        // and text, and the loop goes on.
                        if (response.Result.Success)
                        {
                            _dalKS2_OnlineRefund.UpdateGrandSaleOrderStatus(tid.ToString(), oid.ToString(), true, "");
                        }
                        else
                        {
                            _dalKS2_OnlineRefund.UpdateGrandSaleOrderStatus(tid.ToString(), oid.ToString(), false, response.Result.ErrorCode + " " + response.Result.ErrorInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("回传处理状态UpdateIntentRefundStatus", "回传处理状态失败:" + ex.ToString());
            }
        }
        /// <summary>
        /// Tmc用户注册
        /// </summary>
        /// <returns></returns>
        public bool TmcUserPermit()
        {
            // Returns true only when the call succeeds and the parsed XML reply reports success.
            // Every failure path logs and returns false.
            try
            {
                ResultString result = _apiClient.TmcUserPermit("", _ksCustomerEx.SessionKey);
                if (result.Code > 0)
                {
                    CommonExtend.Log.SaveLog("Tmc注册TmcUserPermit", "Tmc注册失败:" + result.Message);
                    return false;
                }
                TmcUserPermitResponse response = new TopXmlParser<TmcUserPermitResponse>().Parse(result.Result);
                if (response.IsSuccess)
                {
                    return true;
                }
                else
                {
                    CommonExtend.Log.SaveLog("Tmc注册TmcUserPermit", "Tmc注册失败:" + response.Body);
                    return false;
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("Tmc注册TmcUserPermit", "Tmc注册失败:" + ex.ToString());
                return false;
            }

        }

        /// <summary>
        /// 获取Tmc分组
        /// </summary>
        /// <returns></returns>
        public bool TmcGroupAdd(string strGroupName)
        {
            try
            {
                ResultString result = _apiClient.TmcGroupAdd(strGroupName, _ksCustomerEx.SellerNo, "");
                if (result.Code > 0)
                {
                    CommonExtend.Log.SaveLog("Tmc分组TmcGroupAdd", "Tmc分组失败:" + result.Message);
                    return false;
                }
                TmcGroupAddResponse response = new TopXmlParser<TmcGroupAddResponse>().Parse(result.Result);
                // Success is judged by a non-blank group name in the reply. The name saved as the
                // shop's TmcGroupName option is the requested strGroupName.
                if (!string.IsNullOrWhiteSpace(response.GroupName))
                {
                    new KS2_Options().SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.TmcGroupName, strGroupName);
                    return true;
                }
                else
                {
                    CommonExtend.Log.SaveLog("Tmc分组TmcGroupAdd", "Tmc分组失败:" + response.Body);
                    return false;
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("Tmc分组TmcGroupAdd", "Tmc分组失败:" + ex.ToString());
                return false;
            }
        }
        #endregion
    }
}
