/*
 * Refreshes the platform session and stores any returned token in a shared global. RefreshToken
 * calls the client and logs a reply whose success is false. When data is present, it saves that
 * data as CommonGlobal.CentralAccessToken. Every path shown, exceptions included, returns the
 * success word.
 */
namespace Kingshop.Api.Yangtao
{
    using Kingshop.Entity;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Torvoza.Core;
    using System;

    internal class YangtaoEntity
    {
        internal static string RefreshToken(string Ks_CustomerID, KSCustomerEx apiInfo)
        {
            try
            {
                ApiClient client = new ApiClient(apiInfo);
                string result = client.RefreshSessionKeyOverdue();
                JObject resultObj = JsonConvert.DeserializeObject(result) as JObject;
                // A reply with success false is logged and returns at once, so its data is never
                // stored.
                if (resultObj["success"] != null)
                {
                    if (!(bool)resultObj["success"])
                    {
                        CommonExtend.Log.SaveLog("YangtaoEntity(RefreshToken)", "刷新授权时间失败:" + resultObj["code"]?.ToString() + resultObj["message"]?.ToString());
                        return "成功";
                    }
                }
                // Overwrites the shared CommonGlobal.CentralAccessToken with the returned data as
                // text.
                if (resultObj["data"] != null)
                {
                    AccessToken token = new AccessToken();
                    token.Token = ConvertService.ConvertToString(resultObj["data"]);
                    CommonGlobal.CentralAccessToken = token;
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("Yangtao.RefreshToken", ex.ToString());
            }
            return "成功";
        }

        /// <summary>
        /// Converts Unix seconds to a DateTime counted from the start of 1970 with no time zone
        /// applied, so 86400 gives one day past that start.
        /// </summary>
        private static DateTime GetDateTimeForSeconds(int Seconds)
        {
            DateTime dt = new DateTime(1970, 1, 1);
            return dt.AddSeconds(Seconds);
        }


    }
}
