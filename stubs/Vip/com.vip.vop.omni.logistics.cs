// Stand-in for the VIP open platform SDK (com.vip.vop.omni.logistics, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Osp.Sdk.Api;

namespace com.vip.vop.omni.logistics
{
    public class LogisticsTrackRequest
    {
        private int? vendor_id;
        private List<string> order_id;

        public void SetVendor_id(int? value) => vendor_id = value;
        public void SetOrder_id(List<string> value) => order_id = value;
    }

    public class LogisticsTrackResponse
    {
        private List<Order> orders;

        public List<Order> GetOrders() => orders;
    }

    public class Order
    {
        private string order_id;
        private List<Package> packages;

        public string GetOrder_id() => order_id;
        public List<Package> GetPackages() => packages;
    }

    public class Package
    {
        private string transport_no;

        public string GetTransport_no() => transport_no;
    }

    public class OmniLogisticsServiceHelper
    {
        public class OmniLogisticsServiceClient : OspServiceClient
        {
            public LogisticsTrackResponse getOrderLogisticsTrack(LogisticsTrackRequest request)
            {
                return Invoke<LogisticsTrackResponse>(new { request });
            }
        }
    }
}
