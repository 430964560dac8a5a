using System;
using System.Data;
using CommonExtend;
using Kingshop.Dal;
using Torvoza.Kingshop.Api.Interface;

namespace Torvoza.Kingshop.Api.Common
{
    public class Common
    {
        // The shop's keys as KS2_Customer.GetApiInfo reads them (the linked ThirdPlatformManagement row first).
        public ApiInfo GetApiInfo(string ksCustomer_ID)
        {
            DataRow dr = new KS2_Customer().GetApiInfo(ksCustomer_ID);
            return new ApiInfo
            {
                KSCustomer_ID = ksCustomer_ID,
                AutoID = ConvertService.ConvertToString(dr["AutoID"]),
                AppKey = ConvertService.ConvertToString(dr["AppKey"]),
                AppSecret = ConvertService.ConvertToString(dr["AppSecret"]),
                SessionKey = ConvertService.ConvertToString(dr["SessionKey"]),
                SessionKeyExpireTime = ConvertService.ConvertToDateTime(dr["SessionKeyExpireTime"]) ?? DateTime.MinValue,
                RefreshKey = ConvertService.ConvertToString(dr["RefreshKey"]),
                RefreshKeyExpireTime = ConvertService.ConvertToDateTime(dr["RefreshKeyExpireTime"]) ?? DateTime.MinValue
            };
        }

        // The keys as stored now, so a refresh made elsewhere is seen.
        public static ApiInfo RefreshApiInfoKey(ApiInfo apiInfo)
        {
            return new Common().GetApiInfo(apiInfo.KSCustomer_ID);
        }

        public static long ConvertTimeStamp(DateTime time, bool milliseconds)
        {
            return ConvertService.ConvertToTimeStamp(time, milliseconds);
        }

        // The message for the user: a SOAP fault's inner message ("... ---> message"), first line only.
        public static string ErrorProcess(string message)
        {
            int index = message.LastIndexOf("--->", StringComparison.Ordinal);
            string text = index >= 0 ? message.Substring(index + 4) : message;
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Length > 0 ? lines[0].Trim() : message;
        }
    }
}
