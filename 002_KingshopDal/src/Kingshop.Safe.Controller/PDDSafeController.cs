using System.Data;

namespace Kingshop.Safe.Controller
{
    public class PDDSafeController
    {
        public static bool isEncryptData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return false;
            }
            throw SafeController.NoCipherRules("拼多多");
        }

        // indexType 1 for names and addresses, 2 for phones.
        public static string GetIndexData(string data, int indexType)
        {
            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }
            throw SafeController.NoCipherRules("拼多多");
        }

        public static void EncryptReceiverInfo(string sessionKey, DataTable dt)
        {
            if (dt.Rows.Count > 0)
            {
                throw SafeController.NoCipherRules("拼多多");
            }
        }
    }
}
