// Stand-in: this platform's cipher format, index rule and decrypt service are not in this project (see SafeController).
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using DatabaseExtend;
using Kingshop.Entity;

namespace Kingshop.Safe.Controller
{
    public class YunMallSafeController
    {
        public static void EncryptReceiverInfo(string ksCustomer_ID, DataTable dt)
        {
        }

        // isThrowException: an order that cannot be decrypted is thrown, else logged; isDecryptAll and options
        // are not used here, since no order of the platform can be decrypted.
        public static void DecryptDataTableReceiverInfo(DataTable dt, bool isThrowException, bool isDecryptAll, Dictionary<string, object> options, Database db, DbConnection conn, DbTransaction trans)
        {
            SafeController.NotDecrypted("云商城", SafeController.GetEncryptedOrders(dt, (int)PlatformType.YunMall, db, conn, trans), isThrowException);
        }
    }
}
