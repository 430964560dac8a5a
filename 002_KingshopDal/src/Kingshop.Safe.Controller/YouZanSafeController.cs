// Stand-in: this platform's cipher format, index rule and decrypt service are not in this project (see SafeController).
using System.Data;
using System.Data.Common;
using DatabaseExtend;
using Kingshop.Entity;

namespace Kingshop.Safe.Controller
{
    public class YouZanSafeController
    {
        public static void CalculateStringIndex(string ksCustomer_ID, DataTable dt)
        {
        }

        // isThrowException: an order that cannot be decrypted is thrown, else logged.
        public static void DecryptDataTableReceiverInfo(DataTable dt, bool isThrowException, Database db, DbConnection conn, DbTransaction trans)
        {
            SafeController.NotDecrypted("有赞", SafeController.GetEncryptedOrders(dt, (int)PlatformType.Youzan, db, conn, trans), isThrowException);
        }
    }
}
