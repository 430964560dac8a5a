/*
 * Refreshes a shop's PinDuoDuo access token once its stored expiry is less than 10 hours away. It
 * sends the stored refresh key to the platform. The new values are written as Code/Data rows
 * through KS2_Customer.RefreshToken, and the access token is passed to
 * ApiClient.UploadCustomerToken. RefreshToken returns "成功" on every path; an error response or an
 * empty refresh key is only logged.
 */
using System;
using System.Data;
using System.Linq;
using Kingshop.Dal;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ConvertService = CommonExtend.ConvertService;
using Log = CommonExtend.Log;

namespace Kingshop.Api.PinDuoDuo
{
    class PinDuoDuoEntity
    {
        /// <summary>
        /// 拼多多授权剩余有效期不足10小时时刷新授权
        /// </summary>
        /// <param name="Ks_CustomerID">客户标识不能为空</param>
        /// <param name="apiInfo">店铺接口信息</param>
        /// <returns></returns>
        internal static String RefreshToken(String Ks_CustomerID, KSCustomerEx apiInfo)
        {
            // The client is built from the shop's interface info. The customer row that holds the
            // expiry and refresh key is read by id.
            var client = new ApiClient(apiInfo);
            var crmapi = new KS2_Customer();
            var dt = crmapi.GetCustomerRefresh(Ks_CustomerID);

            // No stored row, or no SessionKeyOverdue column, means nothing is refreshed.
            if (dt.Rows.Count > 0)
            {
                if (dt.Columns.Contains("SessionKeyOverdue"))
                {
                    DateTime betweenTime = Torvoza.Core.ConvertService.ConvertToDateTime(dt.Rows[0]["SessionKeyOverdue"]);
                    // Example: an expiry 8 hours ahead gives 8 < 10, so the token is refreshed. An
                    // expiry already past gives a negative value and is refreshed too.
                    if ((betweenTime - DateTime.Now).TotalHours < 10)
                    {
                        var refreshToken = Torvoza.Core.ConvertService.ConvertToString(dt.Rows[0]["RefreshKey"]);
                        if (!string.IsNullOrEmpty(refreshToken))
                        {
                            // Key/value table: each row pairs a setting name in Code with its new
                            // value in Data.
                            DataTable dtToken = new DataTable();
                            dtToken.Columns.Add("Code");
                            dtToken.Columns.Add("Data");
                            var result = client.RefreshSessionKeyOverdue(refreshToken);
                            var tokenObj = JsonConvert.DeserializeObject(result) as JObject;
                            // On an error response the failure is logged and the method returns
                            // before anything is saved or uploaded.
                            if (tokenObj["error_response"] != null)
                            {
                                //日志记录，刷新超时失败
                                Log.SaveLog("PinDuoDuoEntity(RefreshToken)",
                                    "刷新授权时间失败:" + tokenObj["error_response"]?.ToString() +
                                    tokenObj["error_code"]?.ToString());
                                return "成功";
                            }
                            // Rows are added only for fields present in the response, so missing
                            // fields are left out of the update.
                            if (tokenObj["access_token"] != null)
                            {
                                //session_token
                                dtToken.Rows.Add(new Object[]
                                {
                                    "sessionkey",
                                    Torvoza.Core.ConvertService.ConvertToString(tokenObj["access_token"])
                                });
                            }
                            // The expiry is taken as now plus expires_in seconds. Example: 86400
                            // gives this time tomorrow.
                            if (tokenObj["expires_in"] != null)
                            {
                                //access_token到期时间
                                dtToken.Rows.Add(new Object[]
                                {
                                    "access_expires_in",
                                    DateTime.Now.AddSeconds(Torvoza.Core.ConvertService.ConvertToInt(tokenObj["expires_in"]))
                                });
                            }
                            // The refresh-token expiry is fixed at now plus 30 days rather than
                            // read from the response.
                            if (tokenObj["refresh_token"] != null)
                            {
                                dtToken.Rows.Add(new Object[]
                                {
                                    "refresh_token",
                                    Torvoza.Core.ConvertService.ConvertToString(tokenObj["refresh_token"])
                                });
                                //refresh_token到期时间
                                dtToken.Rows.Add(new Object[]
                                {
                                    "refresh_expires_in",
                                    DateTime.Now.AddDays(30)
                                });
                            }
                             
                            // Runs whenever no error_response was returned, even if none of the
                            // expected fields were present.
                            new KS2_Customer().RefreshToken(Ks_CustomerID, dtToken);
                            client.UploadCustomerToken(Torvoza.Core.ConvertService.ConvertToString(tokenObj["access_token"]));
                        }
                        else
                        {
                            //日志记录，刷新超时失败
                            Log.SaveLog("PinDuoDuoEntity(RefreshToken)", "刷新授权时间失败:RefreshKey为空");
                            return "成功";
                        }
                    }
                }
            }
            return "成功";
        }

        /// <summary>
        /// 将Unix时间戳（秒）转为时间
        /// </summary>
        /// <param name="Seconds"></param>
        /// <returns></returns>
        static DateTime GetDateTimeForSeconds(int Seconds)
        {
            // The epoch has DateTimeKind Unspecified and no time-zone offset is applied. Example:
            // 86400 gives 1970-01-02 00:00.
            var timeStamp = new DateTime(1970, 1, 1); // 得到1970年的时间戳

            return timeStamp.AddSeconds(Seconds);
        }



    }
}
