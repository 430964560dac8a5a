/*
 * Uploads locally recorded security-log rows in batches through ApiClient.UploadSafeLog, keyed by
 * log type "order" or "sql". UploadSafeLog drops '登录' and '退出' rows, groups the rest by
 * OperationContent, and hands order-operation groups to SendOrderLOG and 'SQL' groups to
 * SendSQLLOG. Both senders collect JSON entries together with the matching LogIDs. They flush when
 * the array reaches 50 entries and once more at the end, and mark a batch's rows only when
 * CallLogApi reports success.
 */
using System;
using System.Linq;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using Torvoza.Core;
using ConvertService = Torvoza.Core.ConvertService;

namespace Kingshop.Api.Central
{
    public class SafeLogKuaiShou : ISafeLog
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;

        private readonly KS2_SafeLog _dalSafeLog = new KS2_SafeLog();
        public SafeLogKuaiShou(Kingshop.Entity.KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(_ksCustomerEx);
        }

        public void UploadSafeLog(int platformID)
        {
            // Any exception ends the whole pass without being rethrown or logged.
            try
            {
                var dt = _dalSafeLog.GetSafeLog(platformID);
                // Login rows are excluded here and SQL rows are kept, the reverse of the filter in
                // SafeLogDouDian.
                var dr = dt.Select(" OperationContent<>'登录' AND OperationContent<>'退出'");
                if (dr.Length > 0)
                {
                    var groups = dr.GroupBy(oc => ConvertService.ConvertToString(oc["OperationContent"]));
                    foreach (var group in groups)
                    {
                        if (!string.IsNullOrWhiteSpace(group.Key))
                        {
                            switch (group.Key)
                            {
                                case "打印":
                                case "预览":
                                case "查询":
                                case "查询列表":
                                case "导出列表":
                                    SendOrderLOG(group);
                                    break;
                                case "SQL":
                                    SendSQLLOG(group);
                                    break;
                                default:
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


        private void SendOrderLOG(IGrouping<string, DataRow> group)
        {
            var idDt = new DataTable();
            idDt.Columns.Add("logID");
            var jArray = new JArray();
            foreach (var dr in group)
            {
                // The size check runs before the row is added, and one row can add two entries, so
                // an order batch holds 50 or 51 entries. For example, at 49 entries a '查询' row
                // adds two and reaches 51 before the next row flushes.
                if (jArray.Count >= 50)
                {
                    if (CallLogApi(jArray.ToString(), "order"))
                    {
                        _dalSafeLog.UpdateLogStatus(idDt);
                    }

                    // Both buffers are cleared whether or not the upload succeeded, so a failed
                    // batch's rows stay unmarked and are not retried in this call.
                    idDt.Clear();
                    jArray.Clear();
                }
                var operationType = ConvertOperationType(ConvertService.ConvertToString(dr["OperationContent"]));
                //合规需求。查看订单明文需要单独记录一个type操作
                if (operationType == 1 || operationType == 3)
                {
                    // Code 1 comes from '查询' and code 3 from '打印'/'预览'. The extra entry reuses the
                    // row's order IDs, time, URL and IP with the code mapped from '查看订单明文信息' (2),
                    // and it is added ahead of the row's own entry.
                    var dayJObject = new JObject
                    {
                        new JProperty("operation", ConvertOperationType("查看订单明文信息")),
                        new JProperty("order_ids",
                           ConvertService.ConvertToString(dr["order_ids"]).Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList().ConvertAll(s=>ConvertService.ConvertToInt64(s))),
                        new JProperty("sellerId", ConvertService.ConvertToInt64(_ksCustomerEx.RealUserId)),
                        new JProperty("time", ConvertService.ConvertToDateTime(dr["CreateTime"]).ConvertToTimeStamp(true)),
                        new JProperty("url", ConvertService.ConvertToString(dr["KSServerUrl"])),
                        new JProperty("userIp", ConvertService.ConvertToString(dr["user_ip"]))
                    };
                    jArray.Add(dayJObject);
                }
                // order_ids become Int64 values, for example "101,102" gives [101,102]; sellerId
                // is RealUserId converted to Int64.
                var jObject = new JObject
                {
                    new JProperty("operation", ConvertOperationType(ConvertService.ConvertToString(dr["OperationContent"]))),
                    new JProperty("order_ids", ConvertService.ConvertToString(dr["order_ids"]).Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList().ConvertAll(s => ConvertService.ConvertToInt64(s))),
                    new JProperty("sellerId", ConvertService.ConvertToInt64(_ksCustomerEx.RealUserId)),
                    new JProperty("time", ConvertService.ConvertToDateTime(dr["CreateTime"]).ConvertToTimeStamp(true)),
                    new JProperty("url", ConvertService.ConvertToString(dr["KSServerUrl"])),
                    new JProperty("userIp", ConvertService.ConvertToString(dr["user_ip"]))
                };
                jArray.Add(jObject);

                // Only one LogID is added per row, even when the row produced two entries.
                idDt.Rows.Add(ConvertService.ConvertToString(dr["LogID"]));
            }

            // Final flush for the remainder; an empty group never calls the API.
            if (jArray.Count > 0)
            {
                if (CallLogApi(jArray.ToString(), "order"))
                {
                    _dalSafeLog.UpdateLogStatus(idDt);
                }

                idDt.Clear();
                jArray.Clear();
            }
        }
        /// <summary>
        /// Same batching as SendOrderLOG but with one entry per row, so every batch except the last
        /// has exactly 50 entries. Uploaded rows are marked through UpdateLogUploadPlatformID with
        /// PlatformID.
        /// </summary>
        private void SendSQLLOG(IGrouping<string, DataRow> group)
        {
            var idDt = new DataTable();
            idDt.Columns.Add("logID");
            var jArray = new JArray();
            foreach (var dr in group)
            {
                if (jArray.Count >= 50)
                {
                    if (CallLogApi(jArray.ToString(), "sql"))
                    {
                        _dalSafeLog.UpdateLogUploadPlatformID(idDt, _ksCustomerEx.PlatformID);
                    }

                    idDt.Clear();
                    jArray.Clear();
                }

                // Only CRLF pairs in the SQL text become spaces, so lone line feeds are kept.
                // Every entry is tagged "mssql".
                var jObject = new JObject
                {
                    new JProperty("sql", ConvertService.ConvertToString(dr["OperationSql"]).Replace("\r\n"," ")),
                    new JProperty("time", ConvertService.ConvertToDateTime(dr["CreateTime"]).ConvertToTimeStamp(true)),
                    new JProperty("type", "mssql")
                };
                jArray.Add(jObject);

                idDt.Rows.Add(ConvertService.ConvertToString(dr["LogID"]));
            }

            if (jArray.Count > 0)
            {
                if (CallLogApi(jArray.ToString(), "sql"))
                {
                    _dalSafeLog.UpdateLogUploadPlatformID(idDt, _ksCustomerEx.PlatformID);
                }

                idDt.Clear();
                jArray.Clear();
            }
        }


        /// <summary>
        /// Returns false only when ApiClient.UploadSafeLog throws; the response itself is not
        /// inspected.
        /// </summary>
        private bool CallLogApi(string json, string logType)
        {
            var result = true;

           
            try
            {
                _apiClient.UploadSafeLog(logType, json);
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }


        /// <summary>
        /// 转换为快手定义的操作类型
        /// </summary>
        /// <param name="operationContent"></param>
        /// <returns></returns>
        private int ConvertOperationType(string operationContent)
        {
            // '查看订单明文信息' never arrives as a routed group key; it exists for the extra entry built
            // in SendOrderLOG. Unknown contents map to 11, though UploadSafeLog only routes the
            // listed ones.
            switch (operationContent)
            {
                case "打印":
                case "预览":
                    return 3; //打印单据
                case "查询":
                    return 1; //查看订单暗文
                case "查看订单明文信息":
                    return 2; //查看订单明文
                case "查询列表":
                    return 7; //查看订单列表
                case "导出列表":
                    return 9; //单据导出
                default:
                    return 11;//异常操作行为
            }
        }
    }
}
