// Stand-in: this platform's cipher format, index rule and decrypt service are not in this project (see SafeController).
using System.Data;

namespace Kingshop.Safe.Controller
{
    public class KuaiShouSafeController
    {
        public static void CalculateStringIndex(string ksCustomer_ID, DataTable dt)
        {
        }
    }
}
