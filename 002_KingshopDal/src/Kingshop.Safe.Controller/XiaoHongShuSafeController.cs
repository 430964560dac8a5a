using System.Collections.Generic;
using System.Data;
using Kingshop.Entity;

namespace Kingshop.Safe.Controller
{
    public class XiaoHongShuSafeController
    {
        public static bool IsEncryptData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return false;
            }
            throw SafeController.NoCipherRules("小红书");
        }

        public static string GetIndexData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }
            throw SafeController.NoCipherRules("小红书");
        }

        // Decrypts (desensitises) the receiver of one order with the shop's app credentials.
        public static OMSDecryptOrderInfo SingOrderDesensitise(string appId, string appSecret, string accessToken, OMSDecryptOrderInfo orderInfo, Dictionary<string, object> options = null)
        {
            throw SafeController.NoCipherRules("小红书");
        }

        public static void CalculateStringIndex(KSCustomerEx ksCustomer, DataTable dt)
        {
            if (dt.Rows.Count > 0)
            {
                throw SafeController.NoCipherRules("小红书");
            }
        }
    }
}
