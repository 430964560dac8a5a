/*
 * Uploads locally recorded security-log rows for one platform through ApiClient.CallApi, sending
 * one request per row. UploadSafeLog reads the rows, drops 'SQL' and '退出' entries, and groups the
 * rest by OperationContent. It routes order-operation groups to OrderQueryLog and '登录' groups to
 * UserLoginLog. Both builders serialize an anonymous payload carrying the shared CustomerUniqueID,
 * AppKey and shop ID, send it through CallLogApi, and mark the row's LogID in the database only
 * when that call reports success. CustomerUniqueID is resolved once in the constructor and saved,
 * so later instances reuse it.
 */
using System;
using System.Data;
using System.Linq;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;
using ConvertService = Torvoza.Core.ConvertService;

namespace Kingshop.Api.Central
{
    public class SafeLogDouDian : ISafeLog
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly KS2_SafeLog _dalSafeLog = new KS2_SafeLog();
        private readonly string AppKey = "YOUR_DOUDIAN_APP_KEY";
        /// <summary>
        /// Installation-wide identifier sent as userId in every payload; it is kept under the
        /// "CustomerUniqueID" option so it stays stable across runs.
        /// </summary>
        private string CustomerUniqueID { get; set; }
        public SafeLogDouDian(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(_ksCustomerEx);

            // A blank or whitespace option gets a fresh GUID that is saved back, so later
            // instances read the saved value instead of generating another.
            CustomerUniqueID = new KS2_Options().GetOptionsData("CustomerUniqueID").Trim();
            if (string.IsNullOrWhiteSpace(CustomerUniqueID))
            {
                CustomerUniqueID = Guid.NewGuid().ToString();
                new KS2_Options().SaveSystemOptions("CustomerUniqueID", CustomerUniqueID);
            }
        }

        public void UploadSafeLog(int platformID)
        {
            // Any exception ends the whole pass without being rethrown or logged; rows marked
            // before it stay marked and the rest stay unmarked.
            try
            {
                var dt = _dalSafeLog.GetSafeLog(platformID);
                // 'SQL' and '退出' rows never reach the switch; other unlisted contents pass this
                // filter but match no case below and are left unsent.
                var dr = dt.Select(" OperationContent<>'SQL' AND OperationContent<>'退出'");
                if (dr.Length > 0)
                {
                    var groups = dr.GroupBy(oc => ConvertService.ConvertToString(oc["OperationContent"]));
                    foreach (var group in groups)
                    {
                        // Rows whose content converts to a blank string form one group, which is
                        // skipped.
                        if (!string.IsNullOrWhiteSpace(group.Key))
                        {
                            switch (group.Key)
                            {
                                case "打印":
                                case "预览":
                                case "查询":
                                case "查询列表":
                                case "导出列表":
                                    OrderQueryLog(group);
                                    break;
                                case "登录":
                                    UserLoginLog(group);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 订单敏感操作日志
        /// </summary>
        private void OrderQueryLog(IGrouping<string, DataRow> group)
        {
            // Holds one LogID at a time: it is filled, passed to UpdateLogStatus on success, and
            // cleared on every iteration, so each row is uploaded and marked on its own.
            var idDt = new DataTable();
            idDt.Columns.Add("logID");

            foreach (var dr in group)
            {
                // order_ids is split on commas with empty entries removed, so "101,,102" becomes
                // ["101","102"]. CreateTime feeds both time and operationTime.
                var logEntity = new
                {
                    time = ConvertService.ConvertToDateTime(dr["CreateTime"]).ConvertToTimeStamp(false),
                    content = new
                    {
                        userId = CustomerUniqueID,
                        appKey = AppKey,
                        shopId = _ksCustomerEx.RealUserId,
                        resource = ConvertService.ConvertToString(dr["order_ids"]).Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries),
                        operationType = ConvertOperationType(ConvertService.ConvertToString(dr["OperationContent"])),
                        operationTime = ConvertService.ConvertToDateTime(dr["CreateTime"]).ConvertToTimeStamp(false),
                        sourceLocation = ConvertService.ConvertToString(dr["KSServerUrl"]),
                        clientIp = ConvertService.ConvertToString(dr["user_ip"]),
                        deviceId = ConvertService.ConvertToString(dr["MacAddress"]),
                        deviceType = "Windows"
                    }
                };

                var json = JsonConvert.SerializeObject(logEntity, _apiClient.jsetting);
                idDt.Rows.Add(ConvertService.ConvertToString(dr["LogID"]));

                // A failed upload only leaves this row unmarked; the loop goes on with the next
                // row.
                if (CallLogApi(json, "antispam.orderQuery"))
                {
                    _dalSafeLog.UpdateLogStatus(idDt);
                }

                idDt.Clear();
            }
        }

        /// <summary>
        /// 用户登录登出
        /// </summary>
        /// <param name="group"></param>
        private void UserLoginLog(IGrouping<string, DataRow> group)
        {
            // Login rows are marked through UpdateLogUploadPlatformID with the customer's
            // PlatformID rather than through UpdateLogStatus.
            var idDt = new DataTable();
            idDt.Columns.Add("logID");

            foreach (var dr in group)
            {
                // Every login row is reported as a successful login (status true, empty reason)
                // with operationType "ISV".
                var logEntity = new
                {
                    time = ConvertService.ConvertToDateTime(dr["CreateTime"]).ConvertToTimeStamp(false),
                    content = new
                    {
                        userId = CustomerUniqueID,
                        appKey = AppKey,
                        shopId = _ksCustomerEx.RealUserId,
                        status = true,
                        time = ConvertService.ConvertToDateTime(dr["CreateTime"]).ConvertToTimeStamp(false),
                        reason = "",
                        clientIp = ConvertService.ConvertToString(dr["user_ip"]),
                        deviceId = ConvertService.ConvertToString(dr["MacAddress"]),
                        operationType = "ISV",
                        deviceType = "Windows"
                    }
                };

                var json = JsonConvert.SerializeObject(logEntity, _apiClient.jsetting);

                idDt.Rows.Add(ConvertService.ConvertToString(dr["LogID"]));
                if (CallLogApi(json, "antispam.userLogin"))
                {
                    _dalSafeLog.UpdateLogUploadPlatformID(idDt, _ksCustomerEx.PlatformID);
                }

                idDt.Clear();
            }
        }

        /// <summary>
        /// 请求中台日志上传接口
        /// </summary>
        /// <param name="requestJson"></param>
        /// <param name="apiName"></param>
        /// <returns></returns>
        private bool CallLogApi(string requestJson, string apiName)
        {
            // Success means only that CallApi did not throw; a response whose decision is not PASS
            // is logged but still counts as uploaded.
            var result = true;

            try
            {
                var json = _apiClient.CallApi(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx.PlatformCode, apiName, requestJson);
                // Template that gives UstomConvert.JsonToAnonymousType the expected response
                // shape; its literal values only set the property types.
                var obj = new { errNumber = 10000, errMsg = "success", data = new { decision = new { decision = "PASS", detail = "detail", hint = "hint" } } };
                obj = UstomConvert.JsonToAnonymousType(json, obj);
                // The decision check goes through ToUpper, so a lower-case "pass" is accepted as
                // well.
                if (obj != null && obj.data != null && obj.data.decision != null && obj.data.decision.decision.ToUpper() != "PASS")
                {
                    Log.SaveLog("SafeLogDouDian.CallLogApi",$"请求参数：{requestJson}  返回结果：{json}");
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Maps the five order-operation contents routed by UploadSafeLog to payload operationType
        /// strings; print and preview share "print_order". Any other content yields an empty
        /// string, but UploadSafeLog's routing never sends such content here.
        /// </summary>
        private string ConvertOperationType(string operationContent)
        {
            switch (operationContent)
            {
                case "打印":
                case "预览":
                    return "print_order";
                case "查询":
                    return "view_order";
                case "查询列表":
                    return "view_order_list";
                case "导出列表":
                    return "export_order_list";
                default:
                    return "";
            }
        }

    }
}
