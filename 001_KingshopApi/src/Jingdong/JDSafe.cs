/*
 * Uploads stored operation logs to the JD log endpoint in batches. UploadJDLog reads log rows,
 * drops those whose OperationContent is "登录" or "退出", and groups the rest by OperationContent.
 * Print, preview and query groups go to SendOrderLOG, "SQL" groups go to SendSQLLOG, and other
 * contents are skipped. Each sender turns rows into JSON objects and posts them through CallLogApi
 * in batches of at most 90. A batch's LogIDs are marked through UpdateLogStatus only when its call
 * succeeds, so rows from failed batches stay unmarked.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using Newtonsoft.Json.Linq;
using Torvoza.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingshop.Api.Jingdong
{
    public class JDSafe
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private const string reqjosUrl = "https://api-log.jd.com/routerjson";
        /// <summary>
        /// Data access used both to read the log rows and to mark uploaded ones by LogID.
        /// </summary>
        private KS2_JDSafe _dalJDSafe = new KS2_JDSafe();

        public JDSafe(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(_ksCustomerEx);
        }

        /// <summary>
        /// 上传京东操作日志到京东平台
        /// </summary>
        public void UploadJDLog()
        {
            // Any exception stops the remaining groups and is not rethrown, so the caller gets no
            // signal of failure.
            try
            {
                DataTable dtLog = _dalJDSafe.GetJDLog();
                DataRow[] drs = dtLog.Select(" OperationContent<>'登录' AND OperationContent<>'退出'");
                if (drs.Length == 0) return;
                System.Collections.Generic.IEnumerable<IGrouping<string, DataRow>> grpResults =
                    drs.GroupBy(oc => ConvertService.ConvertToString(oc["OperationContent"]));
                foreach (IGrouping<string, DataRow> rows in grpResults)
                {
                    if (string.IsNullOrWhiteSpace(rows.Key)) continue;
                    // Contents outside the listed cases are neither uploaded nor marked.
                    switch (rows.Key)
                    {
                        case "打印":
                        case "预览":
                        case "查询":
                            SendOrderLOG(rows);
                            break;
                        case "SQL":
                            SendSQLLOG(rows);
                            break;
                    }
                }
            }
            catch(Exception)
            {
            }
        }

        private void SendOrderLOG(IGrouping<string, DataRow> group)
        {
            DataTable dtLog = new DataTable();
            dtLog.Columns.Add("logID");
            JArray ja = new JArray();
            foreach (DataRow ocr in group)
            {
                // Flushes before adding the next row, so each call carries at most 90 entries: 200
                // rows go out as 90, 90 and 20. dtLog holds exactly the LogIDs of the rows in ja,
                // so a success marks only that batch.
                if (ja.Count >= 90)
                {
                    bool isSuccess = this.CallLogApi(ja.ToString(), "order");
                    if (isSuccess)
                    {
                        _dalJDSafe.UpdateLogStatus(dtLog);
                    }
                    // Both buffers are cleared whether or not the call succeeded, so a failed
                    // batch is dropped for this run and its rows stay unmarked.
                    dtLog.Clear();
                    ja.Clear();
                }

                JObject object1 = new JObject();

  
                object1.Add(new JProperty("user_ip", ConvertService.ConvertToString(ocr["user_ip"])));
                object1.Add(new JProperty("app_name", "丽晶KS"));
                object1.Add(new JProperty("josAppKey", ConvertService.ConvertToString(ocr["AppKey"])));
                object1.Add(new JProperty("jd_id", ConvertService.ConvertToString(ocr["SellerNo"])));
                object1.Add(new JProperty("device_id", ConvertService.ConvertToString(ocr["MacAddress"])));
                object1.Add(new JProperty("user_id", ConvertService.ConvertToString(ocr["user_id"])));
                object1.Add(new JProperty("file_md5", "NULL"));
                object1.Add(new JProperty("order_ids", ConvertService.ConvertToString(ocr["order_ids"])));
                // Print and preview map to "6" and query maps to "5" through ConvertOperationType.
                object1.Add(new JProperty("operation", ConvertOperationType(ConvertService.ConvertToString(ocr["OperationContent"]))));
                object1.Add(new JProperty("url", ConvertService.ConvertToString(ocr["KSServerUrl"])));
                // The time stamp comes from the row's CreateTime, not from the upload time.
                object1.Add(new JProperty("time_stamp", CommonExtend.ConvertService.ConvertTimeStamp(ConvertService.ConvertToDateTime(ocr["CreateTime"]))));
                ja.Add(object1);
                dtLog.Rows.Add(ConvertService.ConvertToString(ocr["LogID"]));
            }
            // Sends the final partial batch, which holds 1 to 90 entries.
            if (ja.Count > 0)
            {
                bool isSuccess = this.CallLogApi(ja.ToString(), "order");
                if (isSuccess)
                {
                    _dalJDSafe.UpdateLogStatus(dtLog);
                }
                dtLog.Clear();
                ja.Clear();
            }
        }

        /// <summary>
        /// Uses the same batching and marking as SendOrderLOG with type "sql". Each entry carries
        /// the logged SQL text and a fixed db value in place of the order and seller fields.
        /// </summary>
        private void SendSQLLOG(IGrouping<string, DataRow> group)
        {
            DataTable dtLog = new DataTable();
            dtLog.Columns.Add("logID");
            JArray ja = new JArray();
            foreach (DataRow ocr in group)
            {
                if (ja.Count >= 90)
                {
                    bool isSuccess = this.CallLogApi(ja.ToString(), "sql");
                    if (isSuccess)
                    {
                        _dalJDSafe.UpdateLogStatus(dtLog);
                    }
                    dtLog.Clear();
                    ja.Clear();
                }
                JObject object1 = new JObject();


                object1.Add(new JProperty("user_ip", ConvertService.ConvertToString(ocr["user_ip"])));
                object1.Add(new JProperty("app_name", "丽晶KS"));
                object1.Add(new JProperty("josAppKey", ConvertService.ConvertToString(ocr["AppKey"])));
                object1.Add(new JProperty("device_id", ConvertService.ConvertToString(ocr["MacAddress"])));
                object1.Add(new JProperty("user_id", ConvertService.ConvertToString(ocr["user_id"])));
                object1.Add(new JProperty("url", ConvertService.ConvertToString(ocr["KSServerUrl"])));
                object1.Add(new JProperty("db", "MSSQLSERVER"));
                object1.Add(new JProperty("sql", ConvertService.ConvertToString(ocr["OperationSql"])));
                object1.Add(new JProperty("time_stamp", CommonExtend.ConvertService.ConvertTimeStamp(ConvertService.ConvertToDateTime(ocr["CreateTime"]))));
                ja.Add(object1);
                dtLog.Rows.Add(ConvertService.ConvertToString(ocr["LogID"]));
            }
            if (ja.Count > 0)
            {
                bool isSuccess = this.CallLogApi(ja.ToString(), "sql");
                if (isSuccess)
                {
                    _dalJDSafe.UpdateLogStatus(dtLog);
                }
                dtLog.Clear();
                ja.Clear();
            }
        }

        /// <summary>
        /// Returns false when the call throws or the response text starts with an error_response
        /// object; any other response counts as success. The parameters carry the customer AppKey,
        /// the batch JSON, the current time stamp and the log type.
        /// </summary>
        private bool CallLogApi(string json, string logType)
        {
            string methodUrl = "jingdong.isv.uploadBatchLog";
            IDictionary<string, string> parms = new Dictionary<string, string>();
            parms["josAppKey"] = _ksCustomerEx.AppKey;
            parms["data"] = json;
            parms["time_stamp"] = CommonExtend.ConvertService.ConvertTimeStamp(DateTime.Now) + "";
            parms["type"] = logType;
            bool result = true;
            string resp = string.Empty;
            try
            {
                resp = _apiClient.ExecuteApiForJDJos(methodUrl, parms, reqjosUrl);
                if (resp.StartsWith("{\"error_response\""))
                {
                    result = false;
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        private string ConvertOperationType(string operationContent)
        {
            switch (operationContent)
            {
                case "打印":
                case "预览":
                    return "6";
                case "查询":
                    return "5";
            }
            // Any other content yields an empty string; UploadJDLog sends only print, preview and
            // query groups to the caller of this method.
            return "";
        }
    }
}
