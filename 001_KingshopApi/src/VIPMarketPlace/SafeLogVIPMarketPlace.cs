/*
 * Reads stored safe-log rows for a platform, drops the '登录' and '退出' entries, and uploads the rest
 * to the marketplace log API as JSON batches of at most 90 items. Rows are grouped by
 * OperationContent. The '打印', '预览' and '查询' groups go through SendOrderLOG as "order" logs, and
 * the "SQL" group goes through SendSQLLOG as "sql" logs. CallLogApi reports whether each batch
 * went through, and only a successful batch has its LogIDs written back through the DAL. Every
 * exception is caught, so UploadSafeLog does not pass errors to its caller.
 */
using System;
using System.Data;
using System.Linq;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json.Linq;
using Torvoza.Core;

namespace Kingshop.Api.VIPMarketPlace
{
    public class SafeLogVIPMarketPlace : ISafeLog
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private KS2_SafeLog _dalSafeLog = new KS2_SafeLog();
       /// <summary>
       /// Creates an API client from the store configuration; log rows are later read for whatever
       /// platform id UploadSafeLog receives.
       /// </summary>
       public SafeLogVIPMarketPlace(KSCustomerEx ksCustomerEx)
       {
           _ksCustomerEx=ksCustomerEx;
           _apiClient=new ApiClient(_ksCustomerEx);
       }
       public void UploadSafeLog(int platformID)
       {
         try
         {
             DataTable dtLog = _dalSafeLog.GetSafeLog(platformID);
             // The filter is a DataTable expression, so rows whose OperationContent is one of the
             // two excluded values never reach the grouping.
             DataRow[] drs = dtLog.Select(" OperationContent<>'登录' AND OperationContent<>'退出'");
             if (drs.Length > 0)
             {
                var groups = from oc in drs group oc by ConvertService.ConvertToString(oc["OperationContent"]);
                foreach (var group in groups)
                {
                    // Groups with an empty or whitespace key are skipped. Keys not listed in the
                    // switch are also ignored, and their rows are not uploaded or marked.
                    if (!string.IsNullOrWhiteSpace(group.Key))
                    {
                        switch (group.Key)
                        {
                            case "打印":
                            case "预览":
                            case "查询":
                                SendOrderLOG(group);
                                break;
                            case "SQL":
                                SendSQLLOG(group);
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
       /// Uploads one operation group as "order" logs. The check runs before each row is added, so
       /// a batch holds at most 90 items. Example: 200 rows give calls of 90, 90 and 20. dtLog
       /// gathers the LogID of every row in the current batch so that exactly those rows are marked
       /// after a successful call.
       /// </summary>
       private void SendOrderLOG(IGrouping<string, DataRow> group)
       {
           DataTable dtLog = new DataTable();
           dtLog.Columns.Add("logID");
           var json = new JArray();
           foreach (var dr in group)
           {
               if (json.Count >= 90)
               {
                    bool apiResult= CallLogApi(json.ToString(), "order");
                    if (apiResult)
                    {
                        _dalSafeLog.UpdateLogStatus(dtLog);
                    }
                    // Both buffers are cleared even when the call failed, so that batch's rows are
                    // dropped for this run without being marked.
                    dtLog.Clear();
                    json.Clear();     
               }
               var item = new JObject();
                item.Add(new JProperty("user_ip", ConvertService.ConvertToString(dr["user_ip"])));//IP
                item.Add(new JProperty("app_name", "SampleShop"));
                item.Add(new JProperty("AppKey", ConvertService.ConvertToString(dr["AppKey"])));//账号
                item.Add(new JProperty("vip_id", ConvertService.ConvertToString(dr["SellerNo"])));//唯品会登录账号
                item.Add(new JProperty("device_id", ConvertService.ConvertToString(dr["MacAddress"])));//机器码
                item.Add(new JProperty("user_id", ConvertService.ConvertToString(dr["user_id"])));//Kingshop操作员
                // file_md5 is always sent as the literal text "NULL", not as a JSON null.
                item.Add(new JProperty("file_md5", "NULL"));
                item.Add(new JProperty("order_ids", ConvertService.ConvertToString(dr["order_ids"])));//单据ID
                item.Add(new JProperty("operation", ConvertOperationType(ConvertService.ConvertToString(dr["OperationContent"]))));//操作
                item.Add(new JProperty("url", ConvertService.ConvertToString(dr["KSServerUrl"])));//Kingshop服务器
                // CreateTime is converted to the timestamp format the log API takes.
                item.Add(new JProperty("time_stamp", CommonExtend.ConvertService.ConvertTimeStamp(ConvertService.ConvertToDateTime(dr["CreateTime"]))));//时间戳
                json.Add(item);
                dtLog.Rows.Add(ConvertService.ConvertToString(dr["LogID"]));
           }
           if (json.Count > 0)
           {
               bool apiResult = CallLogApi(json.ToString(), "order");
               if (apiResult)
               {
                   _dalSafeLog.UpdateLogStatus(dtLog);
               }
               dtLog.Clear();
               json.Clear(); 
           }
       }
       /// <summary>
       /// Same batching as SendOrderLOG with the "sql" log type and SQL-specific fields. Successful
       /// batches are marked through UpdateLogUploadPlatformID with the store's platform id instead
       /// of UpdateLogStatus.
       /// </summary>
       private void SendSQLLOG(IGrouping<string, DataRow> group)
       {
           DataTable dtLog = new DataTable();
           dtLog.Columns.Add("logID");
           var json = new JArray();
           foreach (var dr in group)
           {
               if (json.Count >= 90)
               {
                   bool apiResult = CallLogApi(json.ToString(), "sql");
                   if (apiResult)
                   {
                       _dalSafeLog.UpdateLogUploadPlatformID(dtLog, _ksCustomerEx.PlatformID);
                   }
                   dtLog.Clear();
                   json.Clear();
               }
               var item = new JObject();
               item.Add(new JProperty("user_ip", ConvertService.ConvertToString(dr["user_ip"])));//IP
               item.Add(new JProperty("app_name", "SampleShop"));
               item.Add(new JProperty("AppKey", ConvertService.ConvertToString(dr["AppKey"])));//账号
               item.Add(new JProperty("device_id", ConvertService.ConvertToString(dr["MacAddress"])));//机器码
               item.Add(new JProperty("user_id", ConvertService.ConvertToString(dr["user_id"])));//Kingshop操作员
               item.Add(new JProperty("url", ConvertService.ConvertToString(dr["KSServerUrl"])));//Kingshop服务器
               item.Add(new JProperty("db", "MSSQLSERVER"));//数据
               item.Add(new JProperty("sql", ConvertService.ConvertToString(dr["OperationSql"])));//SQL
               item.Add(new JProperty("time_stamp", CommonExtend.ConvertService.ConvertTimeStamp(ConvertService.ConvertToDateTime(dr["CreateTime"]))));//时间戳
               json.Add(item);
               dtLog.Rows.Add(ConvertService.ConvertToString(dr["LogID"]));
           }
           if (json.Count > 0)
           {
               bool apiResult = CallLogApi(json.ToString(), "sql");
               if (apiResult)
               {
                   _dalSafeLog.UpdateLogUploadPlatformID(dtLog, _ksCustomerEx.PlatformID);
               }
               dtLog.Clear();
               json.Clear();
           }
       }
       /// <summary>
       /// Any exception from the upload counts as failure; a call that returns normally counts as
       /// success, whatever the API answered.
       /// </summary>
       private bool CallLogApi(string json, string logType)
        {
            var result=true;
            try
            {
                _apiClient.ExecuteUploadListApi(logType, json);
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }
       /// <summary>
       /// 转换为唯品会的日志类型
       /// </summary>
       /// <param name="operationContent"></param>
       /// <returns></returns>
       private string ConvertOperationType(string operationContent)
       {
           switch (operationContent)
           {
               case "打印":
               case "预览":
                   return "6";
               case "查询":
                   return "5";
               default:
                   return "";
           }
           
       }
    }
}
