using System.Data;
using Kingshop.Entity;

namespace Kingshop.Safe.Controller
{
    public class AiKuCunSafeController
    {
        public static void CalculateStringIndex(KSCustomerEx ksCustomer, string platformCode, DataTable dt)
        {
            if (dt.Rows.Count > 0)
            {
                throw SafeController.NoCipherRules("爱库存");
            }
        }
    }
}
