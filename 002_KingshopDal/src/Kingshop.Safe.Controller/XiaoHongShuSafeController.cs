// Plain stand-in for XiaoHongShu's receiver-data cipher, index rule and decrypt service, which are not in this project
// (see SafeController): IsEncryptData answers false, there is no search index and a decrypt leaves the order as it is.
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
