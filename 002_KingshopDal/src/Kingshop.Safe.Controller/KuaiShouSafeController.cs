using System.Data;

namespace Kingshop.Safe.Controller
{
    public class KuaiShouSafeController
    {
        public static void CalculateStringIndex(string ksCustomer_ID, DataTable dt)
        {
            if (dt.Rows.Count > 0)
            {
                throw SafeController.NoCipherRules("快手");
            }
        }
    }
}
