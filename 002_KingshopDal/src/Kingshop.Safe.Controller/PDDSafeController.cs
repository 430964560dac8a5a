// Plain stand-in for PinDuoDuo's receiver-data cipher and index rule, which are not in this project (see
// SafeController): isEncryptData answers false, there is no search index and encrypting leaves the rows as they are.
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
