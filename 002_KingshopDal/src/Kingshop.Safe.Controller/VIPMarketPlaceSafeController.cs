// Plain stand-in for the VIP marketplace's receiver-data cipher and index rule, which are not in this project (see
// SafeController): isEncryptData answers false, there is no search index and encrypting leaves the rows as they are.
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
