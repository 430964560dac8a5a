// Stand-in: this platform's cipher format, index rule and decrypt service are not in this project (see SafeController).
using System.Data;

namespace Kingshop.Safe.Controller
{
    public class PDDSafeController
    {
        public static bool isEncryptData(string data)
        {
            return false;
        }

        // indexType 1 for names and addresses, 2 for phones.
        public static string GetIndexData(string data, int indexType)
        {
            return string.Empty;
        }

        public static void EncryptReceiverInfo(string sessionKey, DataTable dt)
        {
        }
    }
}
