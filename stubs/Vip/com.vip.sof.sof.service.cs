// Stand-in for the VIP open platform SDK (com.vip.sof.sof.service, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Osp.Sdk.Api;

namespace com.vip.sof.sof.service
{
    public class CancelUpdateShipTransportNoVopParam
    {
        private string store_id;
        private List<TransportVopItem> transport_list;

        public void SetStore_id(string value) => store_id = value;
        public void SetTransport_list(List<TransportVopItem> value) => transport_list = value;
    }

    public class TransportVopItem
    {
        private string order_sn;
        private string carriers_code;
        private string transport_no;
        private string name;
        private string tel;
        private string address;

        public void SetOrder_sn(string value) => order_sn = value;
        public void SetCarriers_code(string value) => carriers_code = value;
        public void SetTransport_no(string value) => transport_no = value;
        public void SetName(string value) => name = value;
        public void SetTel(string value) => tel = value;
        public void SetAddress(string value) => address = value;
    }

    public class CommonTransportNoVopResult
    {
        private string op_result;
        private string error_msg;

        public string GetOp_result() => op_result;
        public string GetError_msg() => error_msg;
    }

    public class TransportServiceHelper
    {
        public class TransportServiceClient : OspServiceClient
        {
            public List<CommonTransportNoVopResult> cancelTransportNoBatchForVop(CancelUpdateShipTransportNoVopParam request)
            {
                return Invoke<List<CommonTransportNoVopResult>>(new { request });
            }
        }
    }
}
