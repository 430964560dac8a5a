/*
 * Pushes order-progress events to the Qimen full-link service and registers the customer as a
 * Qimen trade user. `FullLink` reads pending orders and, for each numeric order ID, sends only the
 * events whose flag is unset and whose ERP stage has been reached. It records the sent flags in
 * rows of a cloned table and saves those rows in `finally`, even after an error.
 * `SendQimenEventOne` reduces each API reply to a bool and treats two specific error codes as
 * already done.
 */
using System;
using System.Data;

using Torvoza.Core;
using ConvertService = Torvoza.Core.ConvertService;
using Top.Api.Domain;
using Top.Api.Response;
using Kingshop.Entity;
using Kingshop.Dal;
using CommonExtend;
using Top.Api.Parser;

namespace Kingshop.Api.Taobao
{
    public class Qimen
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Data access shared by `FullLink` for reading pending orders and saving the flags that
        /// were sent.
        /// </summary>
        private readonly KS2_QimenFullLink dalKS2_QimenFullLink = new KS2_QimenFullLink();

        public Qimen(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 获取全链路需要推送事件
        /// </summary>
        /// <returns></returns>
        public ApiResult FullLink()
        {
            ApiResult result = new ApiResult();
            DataTable dtAlllink = null; 
            try
            {
                DataSet ds = dalKS2_QimenFullLink.GetFullLinkData(_ksCustomerEx.KSCustomer_ID);
                if (ds != null && ds.Tables[0].Rows.Count > 0)
                {
                    // `Tables[0]` holds the pending orders. `Tables[1]` only supplies the column
                    // layout of the rows to save.
                    dtAlllink = ds.Tables[1].Clone();
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // Orders without an order ID are skipped and get no saved row.
                        if (string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["EOrderID"]))) continue;

                        bool erpTransfer = ConvertService.ConvertToBool(dr["ErpTransfer"]);
                        bool erpCheck = ConvertService.ConvertToBool(dr["ErpCheck"]);
                        bool cpOut = ConvertService.ConvertToBool(dr["CpOut"]);
                        bool isSorting = ConvertService.ConvertToBool(dr["IsSorting"]);
                        bool isDelivery = ConvertService.ConvertToBool(dr["IsDelivery"]);
                        string eOrderID = ConvertService.ConvertToString(dr["EOrderID"]);
                        string retailOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
                        DataRow newDr = dtAlllink.NewRow();
                        // The new row starts with only the retail order ID; each flag stays null
                        // unless set below.
                        newDr["RetailOrderID"] = retailOrderID;
                        bool isSend = false;
                        long tidLong;
                        // Stays true when no ID parses as a number, for example a card-only order.
                        // Then all four flags are marked done so the order is not picked again.
                        bool isSendExceptionTime = true;
                        try
                        {
                            // An order can hold several comma-separated platform IDs, and each
                            // gets its own events.
                            foreach (string itemTid in eOrderID.Split(','))
                            {
                                //屏蔽淘系一个零售单包含一次性购卡时使用
                                if (!long.TryParse(itemTid, out tidLong)) continue;
                                isSendExceptionTime = false;//为了兼容母订单拆分子订单，子订单存在的情况下就不往母订单及其erp记录推送事件了

                                if (!erpTransfer)
                                {
                                    isSend = SendQimenEventOne(itemTid, "QIMEN_ERP_TRANSFER");
                                    if (!isSend) throw new Exception("推送奇门事件[ERP转单]失败");
                                    newDr["ErpTransfer"] = true;
                                }
                                // Check and stock-notify are sent as a pair, only once sorting has
                                // happened.
                                if (!erpCheck && isSorting)
                                {
                                    isSend = SendQimenEventOne(itemTid, "QIMEN_ERP_CHECK");
                                    if (!isSend) throw new Exception("推送奇门事件[ERP审单]失败");
                                    isSend = SendQimenEventOne(itemTid, "QIMEN_CP_NOTIFY");
                                    if (!isSend) throw new Exception("推送奇门事件[ERP通知配货]失败");
                                    newDr["ErpCheck"] = true;
                                    newDr["CpNotify"] = true;
                                }
                                // Outbound is pushed only after delivery.
                                if (!cpOut && isDelivery)
                                {
                                    isSend = SendQimenEventOne(itemTid, "QIMEN_CP_OUT");
                                    if (!isSend) throw new Exception("推送奇门事件[仓库通知ERP出库]失败");
                                    newDr["CpOut"] = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure is logged and the loop moves to the next order. For an
                            // order with a single ID, flags set before the failure are still
                            // saved.
                            Log.SaveLog("全链路日志", ex, "零售订单号：" + retailOrderID);
                            // With several numeric tids a flag set for one tid may still lack
                            // the event on another, so no flag of this run is saved as sent.
                            if (Array.FindAll(eOrderID.Split(','), t => long.TryParse(t, out tidLong)).Length > 1)
                            {
                                newDr["ErpTransfer"] = DBNull.Value;
                                newDr["ErpCheck"] = DBNull.Value;
                                newDr["CpNotify"] = DBNull.Value;
                                newDr["CpOut"] = DBNull.Value;
                            }
                        }
                        if (isSendExceptionTime)
                        {
                            newDr["ErpTransfer"] = true;
                            newDr["ErpCheck"] = true;
                            newDr["CpNotify"] = true;
                            newDr["CpOut"] = true;
                        }
                        dtAlllink.Rows.Add(newDr);
                    }
                }
                // Reports success even when some orders failed, because those failures are caught
                // per order.
                result.Code = (int)ResultCodes.Success;
            }
            catch (Exception ex)
            {
                result.Code = (int)ResultCodes.Error;
                result.Msg = ex.Message;
            }
            finally
            {
                // Runs in `finally`, so rows built before an outer error are still saved.
                if (dtAlllink != null && dtAlllink.Rows.Count > 0)
                {
                    dalKS2_QimenFullLink.Save(dtAlllink);
                    Log.SaveLog(string.Format("[{0}]共推送{1}个订单", Utils.DateTimeNowString(), dtAlllink.Rows.Count));
                }
            }
            return result;
        }

        /// <summary>
        /// 添加奇门订单链路用户
        /// </summary>
        /// <returns></returns>
        public ApiResult QimenTradeUserAdd()
        {
            ApiResult result = new ApiResult();

            try
            {
                // Without a session key no call is made and the result keeps its default code.
                if (!string.IsNullOrEmpty(_ksCustomerEx.SessionKey))
                {
                    var json = _apiClient.QimenTradeUserAdd("", _ksCustomerEx.SessionKey);
                    if (json.Code > 0)
                    {
                        throw new Exception(json.Message);
                    }

                    var obj = new TopXmlParser<QimenTradeUserAddResponse>().Parse(json.Result);
                    // A parsed response without an `Appkey` is a failure; the body is logged and
                    // used as the error message.
                    if (obj.Appkey == null)
                    {
                        Log.SaveLog("添加奇门订单链路用户出错", obj.Body);
                        throw new Exception(obj.Body);
                    }
                    result.Code = (int)ResultCodes.Success;
                }
            }
            catch (Exception ex)
            {
                result.Code = (int)ResultCodes.Error;
                result.Msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 发送奇门事件
        /// </summary>
        /// <param name="eOrderID"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        private bool SendQimenEventOne(string eOrderID, string status)
        {
            var json = _apiClient.EventProduce(eOrderID, status, _ksCustomerEx.SessionKey);
            string resultStr = json.Result;
            // For this code the response body to parse comes back in `Message` instead of
            // `Result`.
            if (json.Code == (int)ResultCodes.Requireaccesscontrol)
            {
                resultStr = json.Message;
            }

            var obj = new TopXmlParser<QimenEventProduceResponse>().Parse(resultStr);
            if (obj.IsError)
            {
                // An event already recorded counts as sent, so the caller can set its flag.
                if (obj.SubErrCode == "isv.invalid-param: status has already backflow")
                {
                    return true;
                }

                // An invalid order ID also counts as sent, so `FullLink` marks the flag and does
                // not retry that order.
                if (obj.SubErrCode == "isv.invalid-param: tid is invalid")
                {
                    return true;
                }

                Log.SaveLog("发送奇门事件出错", obj.Body);
            }

            // Other errors are logged, and the parser's success flag is returned.
            return obj.IsSuccess;
        }
    }
}
