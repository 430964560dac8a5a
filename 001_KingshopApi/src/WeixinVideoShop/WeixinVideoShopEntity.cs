/*
 * Keeps a customer's platform access token current before API calls. RefreshToken reads the
 * customer's stored token row, from cache when available, and sets the session key and expiry on
 * the caller's KSCustomerEx. It refreshes through ApiClient when under ten minutes remain. New
 * tokens are encoded, written to the row and the KSCustomerEx, and sent to the data layer as
 * Code/Data pairs. Callers compare the return value to the success string.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Kingshop.Commons;
using System;
using System.Data;
using ConvertService = Torvoza.Core.ConvertService;

namespace Kingshop.Api.WeixinVideoShop
{
    class WeixinVideoShopEntity
    {
        internal static string RefreshToken(string Ks_CustomerID, KSCustomerEx apiInfo)
        {
            ApiClient client = new ApiClient(apiInfo);
            KS2_Customer dalKS2_Customer = new KS2_Customer();
            // The row is cached per customer under a key ending in
            // WeixinVideoShopRefreshTokenApiInfo, with a sliding expiry of 10 * 60. When no row is
            // found, apiInfo is left unchanged and success is returned.
            DataRow dr = (DataRow)CacheHelper.GetCache(Ks_CustomerID + "WeixinVideoShopRefreshTokenApiInfo");
            if (dr == null)
            {
                dr = dalKS2_Customer.GetApiInfo(Ks_CustomerID);
                CacheHelper.SetCacheSliding(Ks_CustomerID + "WeixinVideoShopRefreshTokenApiInfo", dr, 10 * 60);
            }
            if (dr != null)
            {
                DateTime sessionKeyExpireTime = ConvertService.ConvertToDateTime(dr["SessionKeyExpireTime"]);
                apiInfo.SessionKey = ConvertService.ConvertToString(dr["SessionKey"]);
                apiInfo.SessionKeyOverdue = ConvertService.ConvertToDateTime(dr["SessionKeyExpireTime"]);
                // An already expired key gives a negative difference and is refreshed too. For
                // example, 25 minutes left skips the refresh and 5 minutes triggers it.
                if ((sessionKeyExpireTime - DateTime.Now).TotalMinutes < 10)//剩余时间少于10分钟
                {
                    // The stored refresh key is decoded with the global key and IV. An empty
                    // result returns a failure message without calling the platform.
                    string refreshToken = Torvoza.Kingshop.Commons.Common.Decode(ConvertService.ConvertToString(dr["RefreshKey"]), GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                    if (!string.IsNullOrEmpty(refreshToken))
                    {
                        DataTable dtToken = new DataTable();
                        dtToken.Columns.Add("Code");
                        dtToken.Columns.Add("Data");
                        string strResultJson = client.RefreshSessionKeyOverdue(refreshToken);
                        JObject resultMessage = JsonConvert.DeserializeObject(strResultJson) as JObject;
                        // On a non-zero errcode, the failure is logged and returned, and the row
                        // and apiInfo keep the old key.
                        if (ConvertService.ConvertToInt(resultMessage["errcode"]) != 0)
                        {
                            Log.SaveLog($"{nameof(WeixinVideoShopEntity)}({nameof(RefreshToken)})", "刷新授权时间失败:" + resultMessage["errmsg"] + resultMessage["errcode"]);
                            return "刷新授权时间失败:" + resultMessage["errmsg"] + resultMessage["errcode"];
                        }
                        // Each returned field is applied only if present, and the tokens are
                        // encoded before storage. expires_in counts seconds from now, so 7200 sets
                        // the expiry two hours ahead; the refresh token's expiry is set one year
                        // ahead.
                        if (resultMessage["authorizer_access_token"] != null)
                        {
                            apiInfo.SessionKey = Torvoza.Kingshop.Commons.Common.Encode(ConvertService.ConvertToString(resultMessage["authorizer_access_token"]), GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                            dtToken.Rows.Add(new Object[] { "sessionkey", apiInfo.SessionKey });
                            dr["SessionKey"] = apiInfo.SessionKey;
                        }
                        if (resultMessage["expires_in"] != null)
                        {
                            apiInfo.SessionKeyOverdue = DateTime.Now.AddSeconds(ConvertService.ConvertToInt(resultMessage["expires_in"]));
                            dtToken.Rows.Add(new Object[] { "access_expires_in", apiInfo.SessionKeyOverdue });
                            dr["SessionKeyExpireTime"] = apiInfo.SessionKeyOverdue;
                        }
                        if (resultMessage["authorizer_refresh_token"] != null)
                        {
                            string encodedRefreshToken = Torvoza.Kingshop.Commons.Common.Encode(ConvertService.ConvertToString(resultMessage["authorizer_refresh_token"]), GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                            dtToken.Rows.Add(new Object[] { "refresh_token", encodedRefreshToken });
                            dr["RefreshKey"] = encodedRefreshToken;
                            dtToken.Rows.Add(new Object[] { "refresh_expires_in", DateTime.Now.AddYears(1) });
                        }
                        dalKS2_Customer.RefreshTokenByThirdPlatform(Ks_CustomerID, dtToken);
                    }
                    else
                    {
                        Log.SaveLog($"{nameof(WeixinVideoShopEntity)}({nameof(RefreshToken)})", "刷新授权时间失败:RefreshKey为空");
                        return "刷新授权时间失败:RefreshKey为空";
                    }
                }
            }
            return "成功";
        }
    }
}
