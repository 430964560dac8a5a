/*
 * Keeps a shop's Mogujie access token alive. RefreshToken reads the stored expiry and refresh key,
 * and when the token expires within two days it calls ApiClient.RefreshSessionKeyOverdue. It then
 * writes the returned fields back through KS2_Customer.RefreshToken as a two-column Code/Data
 * table. Failures are written to the log rather than thrown to the caller.
 */
using System;
using System.Data;
using System.Linq;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Core;

namespace Kingshop.Api.Mogujie
{
    /// <summary>
    /// 蘑菇街
    /// </summary>
    internal class MogujieEntity
    {      
        /// <summary>
        /// 刷新授权时间
        /// </summary>
        /// <param name="Ks_CustomerID">账套编码</param>
        /// <param name="apiInfo">平台授权</param>
        /// <returns></returns>
        internal static string RefreshToken(string Ks_CustomerID, KSCustomerEx apiInfo)
        {
            ApiClient guAPIClient = new ApiClient(apiInfo);
            DataTable dt = new Kingshop.Dal.KS2_Customer().GetCustomerRefresh(Ks_CustomerID);
            // With no stored row, or no SessionKeyOverdue column, nothing is refreshed.
            if (dt.Rows.Count > 0)
            {
                if (dt.Columns.Contains("SessionKeyOverdue"))
                {
                    //授权时间小于2天时刷新
                    DateTime mDateTime = dt.Rows[0]["SessionKeyOverdue"].ConvertToDateTime();
                    // A token that has already expired gives a negative day count, so it is
                    // refreshed too; an expiry 36 hours away gives 1.5 and also triggers a
                    // refresh.
                    if ((mDateTime - DateTime.Now).TotalDays < 2)
                    {
                        string refresh_token = dt.Rows[0]["RefreshKey"].ConvertToString();

                        //refresh_token不空时
                        if (!string.IsNullOrEmpty(refresh_token))
                        {
                            // Key/value table for the data layer: each row holds a field name in
                            // Code and its new value in Data, and only fields present in the reply
                            // are added.
                            DataTable tbl = new DataTable();
                            tbl.Columns.Add("Code");
                            tbl.Columns.Add("Data");

                            string objResult = guAPIClient.RefreshSessionKeyOverdue(refresh_token);
                            JObject jObj = JsonConvert.DeserializeObject(objResult) as JObject;
                            // A reply without statusCode is treated as success and read for
                            // tokens; a non-"0000000" code is logged, and the method still returns
                            // the same result string.
                            if (jObj["statusCode"] != null && jObj["statusCode"].ConvertToString() != "0000000")
                            {
                                CommonExtend.Log.SaveLog("MogujieEntity(RefreshToken)", "刷新授权时间失败:" + jObj["statusCode"]+jObj["errorMsg"]);
                                return "成功";
                            }             
                            
                            if (jObj["access_token"] != null)
                            {
                                tbl.Rows.Add("sessionkey", jObj["access_token"].ConvertToString());
                            }

                            if (jObj["access_expires_in"] != null)
                            {
                                // The expiry values are read as seconds since the Unix epoch and
                                // stored as absolute DateTime values.
                                tbl.Rows.Add("access_expires_in", GetDateTimeForSeconds(Convert.ToInt32(jObj["access_expires_in"].ConvertToInt())));
                            }

                            if (jObj["refresh_token"] != null)
                            {
                                tbl.Rows.Add("refresh_token", jObj["refresh_token"].ConvertToString());
                            }

                            if (jObj["refresh_expires_in"] != null)
                            {
                                tbl.Rows.Add("refresh_expires_in", GetDateTimeForSeconds(Convert.ToInt32(jObj["refresh_expires_in"].ConvertToInt())));
                            }

                            new Kingshop.Dal.KS2_Customer().RefreshToken(Ks_CustomerID, tbl);
                        }
                        else
                        {
                            CommonExtend.Log.SaveLog("MogujieEntity(RefreshToken)", "刷新授权时间失败:RefreshKey为空");
                            return "成功";
                        }
                    }
                }
            }
            // Every path returns this same string, so the return value does not show whether a
            // refresh happened.
            return "成功";
        }
        /// <summary>
        /// 将秒变为datetime
        /// </summary>
        /// <returns></returns>
        private static DateTime GetDateTimeForSeconds(int Seconds)
        {
            // Example: 86400 gives midnight one day after the epoch; the result has Kind
            // Unspecified.
            DateTime startTime = new DateTime(1970, 1, 1);
            return startTime.AddSeconds(Seconds);
        }

    }
}
