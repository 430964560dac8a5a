// Stand-in for the VIP open platform SDK (vipapis.marketplace.asc, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Osp.Sdk.Api;

namespace vipapis.marketplace.asc
{
    public class GetAscsRequest
    {
        private string query_start_time;
        private string query_end_time;
        private int? page;
        private int? limit;

        public void SetQuery_start_time(string value) => query_start_time = value;
        public void SetQuery_end_time(string value) => query_end_time = value;
        public void SetPage(int? value) => page = value;
        public void SetLimit(int? value) => limit = value;
    }

    public class GetAscsResponse
    {
        private bool? has_next;
        private List<Asc> ascs;

        public bool? GetHas_next() => has_next;
        public List<Asc> GetAscs() => ascs;
    }

    public class Asc
    {
        private AscBrief asc_brief;

        public AscBrief GetAsc_brief() => asc_brief;
    }

    public class AscBrief
    {
        private string asc_sn;
        private int? asc_type;
        private string order_id;
        private string asc_time;

        public string GetAsc_sn() => asc_sn;
        public int? GetAsc_type() => asc_type;
        public string GetOrder_id() => order_id;
        public string GetAsc_time() => asc_time;
    }

    public class GetAscInfoRequest
    {
        private string asc_sn;

        public void SetAsc_sn(string value) => asc_sn = value;
    }

    public class GetAscInfoResponse
    {
        private AscBrief asc_brief;
        private TransportInfo transport_info;
        private List<AscProduct> asc_products;
        private string return_reason;
        private string remark;

        public AscBrief GetAsc_brief() => asc_brief;
        public TransportInfo GetTransport_info() => transport_info;
        public List<AscProduct> GetAsc_products() => asc_products;
        public string GetReturn_reason() => return_reason;
        public string GetRemark() => remark;
    }

    public class AscProduct
    {
        private string asc_product_id;
        private string sku_id;
        private int? quantity;
        private string price;
        private string asc_product_status;

        public string GetAsc_product_id() => asc_product_id;
        public string GetSku_id() => sku_id;
        public int? GetQuantity() => quantity;
        public string GetPrice() => price;
        public string GetAsc_product_status() => asc_product_status;
    }

    public class TransportInfo
    {
        private string carriers_code;
        private string carrier;
        private string transport_no;

        public string GetCarriers_code() => carriers_code;
        public string GetCarrier() => carrier;
        public string GetTransport_no() => transport_no;
    }

    public class AscServiceHelper
    {
        public class AscServiceClient : OspServiceClient
        {
            public GetAscsResponse getAscs(GetAscsRequest request)
            {
                return Invoke<GetAscsResponse>(new { request });
            }

            public GetAscInfoResponse getAscInfo(GetAscInfoRequest request)
            {
                return Invoke<GetAscInfoResponse>(new { request });
            }
        }
    }
}
