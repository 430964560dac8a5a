// Stand-in: this platform's cipher format, index rule and decrypt service are not in this project (see SafeController).
using System.Collections.Generic;
using System.Data;
using Kingshop.Entity;

namespace Kingshop.Safe.Controller
{
    public class XiaoHongShuSafeController
    {
        public static bool IsEncryptData(string data)
        {
            return false;
        }

        public static string GetIndexData(string data)
        {
            return string.Empty;
        }

        // Decrypts (desensitises) the receiver of one order with the shop's app credentials.
        public static OMSDecryptOrderInfo SingOrderDesensitise(string appId, string appSecret, string accessToken, OMSDecryptOrderInfo orderInfo, Dictionary<string, object> options = null)
        {
            return orderInfo;
        }

        public static void CalculateStringIndex(KSCustomerEx ksCustomer, DataTable dt)
        {
        }
    }
}
