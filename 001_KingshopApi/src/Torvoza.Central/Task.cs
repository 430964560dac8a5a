using System.Data;

namespace Torvoza.Central
{
    public class Task
    {
        // The hub's target apps (columns TargetApp, AppKey) for the action of the central task, e.g. "o2oSendNotice", "post".
        public static DataTable GetCentralDetail(string centralID, string action, string customerID, string warehouseNo, string shopNo)
        {
            return new global::Kingshop.Api.Central.ApiClient(null).GetCentralDetail(centralID, action, customerID, warehouseNo, shopNo);
        }
    }
}
