using System.Data;

namespace Kingshop.Safe.Controller
{
    public class VIPMarketPlaceSafeController
    {
        public static bool isEncryptData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return false;
            }
            throw SafeController.NoCipherRules("微盟");
        }

        public static string GetIndexData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }
            throw SafeController.NoCipherRules("微盟");
        }

        public static void EncryptReceiverInfo(string sessionKey, DataTable dt)
        {
            if (dt.Rows.Count > 0)
            {
                throw SafeController.NoCipherRules("微盟");
            }
        }
    }
}
