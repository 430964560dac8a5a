using System;

namespace Torvoza.Kingshop.Api.Interface
{
    // A shop's API keys (stored encoded) and their expiry; AutoID is the shared ThirdPlatformManagement row.
    public class ApiInfo
    {
        public string KSCustomer_ID { get; set; }
        public string AutoID { get; set; }
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        public string SessionKey { get; set; }
        public DateTime SessionKeyExpireTime { get; set; }
        public string RefreshKey { get; set; }
        public DateTime RefreshKeyExpireTime { get; set; }
    }
}
