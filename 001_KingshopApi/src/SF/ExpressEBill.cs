using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CommonExtend;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Log = CommonExtend.Log;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Commons;
using Kingshop.Dal;

namespace Kingshop.Api.SF
{
    public class ExpressEBill
    {
        /// <summary>
        /// 顺店通测试地址
        /// </summary>
        private const string SFUnitedStoreAPIDEBUGURL = "https://united-store-uat-ms.sf-express.com/zt/hd-united-store-openserver/";

        /// <summary>
        /// 顺店通正式地址
        /// </summary>
        private const string SFUnitedStoreAPIURL = "https://united-store-ms.sf-express.com/zt/hd-united-store-openserver/";

        /// <summary>
        /// 顺丰顺店通取消订单获取面单
        /// </summary>
        /// <param name="retailOrderID"></param>
        /// <returns></returns>
        public ApiResult SFUnitedStoreCancelWaybill(string retailOrderID)
        {
            // Relative path appended to the chosen base URL.
            var APICode = "api/cancel/order";
            var apiResult = new ApiResult();
            var ks2_ExpressEBill = new KS2_ExpressEBill();
            // Nothing is sent when no row comes back for the order, and the result keeps its
            // default code.
            var dt = ks2_ExpressEBill.CancelByOrderID(retailOrderID);
            if (dt == null || dt.Rows.Count == 0) return apiResult;

            var expressNo = dt.Rows[0]["ExpressNo"].ToString();
            IDictionary<string, object> apiParams = new Dictionary<string, object>();
            apiParams.Add("mailNumber", expressNo);
            var AppId = Commons.GetOptionDataByName("KS2_SFUnitedStoreAppId");
            var Secret = Commons.GetOptionDataByName("KS2_SFUnitedStoreAppSecret");
            var result = SFUnitedStoreCallApi(AppId, Secret, APICode, apiParams);
            var res = JsonConvert.DeserializeObject(result) as JToken;
            // Only errorCode "0" counts as success; any other value is returned as -1 with the
            // platform message and logged together with the order and waybill numbers.
            if (res["errorCode"].ConvertToString() == "0")
            {
                apiResult.Code = 0;
            }
            else
            {
                apiResult.Code = -1;
                apiResult.Msg = res["message"].ConvertToString();
                Log.SaveLog("取消顺店通电子面单号异常", retailOrderID + Environment.NewLine + expressNo + Environment.NewLine + result);
            }
            return apiResult;
        }

        /// <summary>
        /// 请求API
        /// </summary>
        /// <param name="appKey"></param>
        /// <param name="method"></param>
        /// <param name="apiParams"></param>
        /// <param name="appSecret"></param>
        /// <returns></returns>
        private static string SFUnitedStoreCallApi(string appKey, string appSecret, string method, IDictionary<string, object> apiParams)
        {
            var timestamp = Torvoza.Kingshop.Api.Common.Common.ConvertTimeStamp(DateTime.Now, true).ToString();
            var dictionary = new Dictionary<string, object>();
            dictionary.Add("appId", appKey);
            dictionary.Add("appSecret", appSecret);
            dictionary.Add("requestId", Guid.NewGuid().ToString());
            dictionary.Add("timestamp", timestamp);
            // The secret is in the dictionary only while the signature is computed, and it is
            // removed before the body is serialized.
            var sign = SFUnitedStoreGetSign(dictionary);
            dictionary.Add("sign", sign);
            dictionary.Remove("appSecret");

            // Business parameters are added after signing, so they are not part of the signature;
            // a key equal to appId, requestId, timestamp or sign throws on Add.
            foreach (var item in apiParams.Keys)
            {
                dictionary.Add(item, apiParams[item]);
            }
            var request = UstomConvert.ToJson(dictionary);
            var apiUrl = SFUnitedStoreAPIURL;
            // The test endpoint is chosen only when the IsDebugSFUnitedStore setting converts to
            // true; otherwise the production endpoint is used.
            if (Torvoza.Kingshop.Commons.Common.GetSettingsValue("IsDebugSFUnitedStore").ToBool())
            {
                apiUrl = SFUnitedStoreAPIDEBUGURL;
            }
            // Ten second timeout, JSON body, UTF-8 both ways.
            var result = Torvoza.Kingshop.Commons.Common.PostHttpResponse(apiUrl + method, request, 10000, "application/json", null, "UTF-8", "UTF-8");
            if (Torvoza.Kingshop.Commons.Common.GetSettingsValue("IsWriteDebugLog").ToBool())
            {
                Log.SaveLog("顺丰顺店通-" + apiUrl + "-" + method, request + Environment.NewLine + result);
            }
            return result;
        }

        /// <summary>
        /// 获取签名
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string SFUnitedStoreGetSign(IDictionary<string, object> data)
        {
            var sb = new StringBuilder();
            var list = data.Values.ToList();
            // Values are sorted before concatenation, so the signature does not depend on the
            // order keys were added; the sign key itself is added only after this runs.
            list.Sort();
            list.ForEach((value) =>
            {
                // Blank values are skipped, so a parameter with an empty value contributes nothing
                // to the signature.
                if (!string.IsNullOrWhiteSpace(value.ToString()))
                    sb.Append(value);
            });
            var md5 = MD5.Create();
            var bytes = md5.ComputeHash(Encoding.GetEncoding("UTF-8").GetBytes(sb.ToString()));
            var sign = new StringBuilder();
            for (var i = 0; i < bytes.Length; i++)
            {
                // Each byte is printed as lowercase hex and padded to two digits; 0x0a gives "a",
                // which becomes "0a", keeping the signature at 32 characters.
                string x = bytes[i].ToString("x");
                if (x.Length == 1)
                {
                    sign.Append("0");
                }
                sign.Append(x);
            }
            return sign.ToString();
        }
    }
}
