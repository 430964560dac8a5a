// Stand-in: this platform's cipher format, index rule and decrypt service are not in this project (see SafeController).
using System.Data;
using System.Data.Common;
using DatabaseExtend;
using Kingshop.Entity;

namespace Kingshop.Safe.Controller
{
    // 抖店 (XiaoDian, DouDian).
    public class XiaoDianSafeController
    {
        public static string GetIndexData(string data)
        {
            return string.Empty;
        }

        public static void CalculateStringIndex(string ksCustomer_ID, DataTable dt)
        {
        }

        // isThrowException: an order that cannot be decrypted is thrown, else logged; isDecryptAll is not
        // used here, since no order of the platform can be decrypted.
        public static void DecryptDataTableReceiverInfo(DataTable dt, bool isThrowException, bool isDecryptAll, Database db, DbConnection conn, DbTransaction trans)
        {
            SafeController.NotDecrypted("抖店", SafeController.GetEncryptedOrders(dt, (int)PlatformType.XiaoDian, db, conn, trans), isThrowException);
        }
    }
}
