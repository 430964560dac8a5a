// Stand-in: this platform's cipher format, index rule and decrypt service are not in this project (see SafeController).
using System.Data;
using Kingshop.Entity;

namespace Kingshop.Safe.Controller
{
    public class AiKuCunSafeController
    {
        public static void CalculateStringIndex(KSCustomerEx ksCustomer, string platformCode, DataTable dt)
        {
        }
    }
}
