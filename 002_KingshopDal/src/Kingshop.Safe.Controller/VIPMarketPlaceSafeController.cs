// Stand-in: this platform's cipher format, index rule and decrypt service are not in this project (see SafeController).
using System.Data;

namespace Kingshop.Safe.Controller
{
    public class VIPMarketPlaceSafeController
    {
        public static bool isEncryptData(string data)
        {
            return false;
        }

        public static string GetIndexData(string data)
        {
            return string.Empty;
        }

        public static void EncryptReceiverInfo(string sessionKey, DataTable dt)
        {
        }
    }
}
