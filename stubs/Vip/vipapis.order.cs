// Stand-in for the VIP open platform SDK (vipapis.order, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Osp.Sdk.Api;

namespace vipapis.order
{
    // Fields are protected so that the serializer finds them in the same-shaped subclass too.
    public class InventoryOccupiedOrdersRequest
    {
        protected long? vendor_id;
        protected int? business_type;
        protected long? st_query_time;
        protected long? et_query_time;
        protected int? page;
        protected int? limit;

        public void SetVendor_id(long? value) => vendor_id = value;
        public void SetBusiness_type(int? value) => business_type = value;
        public void SetSt_query_time(long? value) => st_query_time = value;
        public void SetEt_query_time(long? value) => et_query_time = value;
        public void SetPage(int? value) => page = value;
        public void SetLimit(int? value) => limit = value;
    }

    public class InventoryCancelledOrdersRequest : InventoryOccupiedOrdersRequest
    {
    }

    public class OccupiedOrderResponse
    {
        protected bool? has_next;
        protected List<OccupiedOrder> occupied_orders;

        public bool? GetHas_next() => has_next;
        public List<OccupiedOrder> GetOccupied_orders() => occupied_orders;
    }

    public class CancelledOrdersResponse : OccupiedOrderResponse
    {
    }

    public class OccupiedOrder
    {
        private string order_id;
        private string create_time;
        private string province;
        private string city;
        private string district;
        private int? invoice_type;
        private List<OccupiedOrderDetail> barcodes;

        public string GetOrder_id() => order_id;
        public string GetCreate_time() => create_time;
        public string GetProvince() => province;
        public string GetCity() => city;
        public string GetDistrict() => district;
        public int? GetInvoice_type() => invoice_type;
        public List<OccupiedOrderDetail> GetBarcodes() => barcodes;
    }

    public class OccupiedOrderDetail
    {
        private string barcode;

        public string GetBarcode() => barcode;
    }

    public class OrderInvoiceQueryResp
    {
        private List<OrderInvoiceResp> success_list;

        public List<OrderInvoiceResp> GetSuccess_list() => success_list;
    }

    public class OrderInvoiceResp
    {
        private string order_id;
        private string invoice_title;
        private int? invoice_type;
        private string tax_pay_no;

        public string GetOrder_id() => order_id;
        public string GetInvoice_title() => invoice_title;
        public int? GetInvoice_type() => invoice_type;
        public string GetTax_pay_no() => tax_pay_no;
    }

    public class OmniOrderServiceHelper
    {
        public class OmniOrderServiceClient : OspServiceClient
        {
            public OccupiedOrderResponse getInventoryOccupiedOrders(InventoryOccupiedOrdersRequest request)
            {
                return Invoke<OccupiedOrderResponse>(new { request });
            }

            public CancelledOrdersResponse getInventoryCancelledOrders(InventoryCancelledOrdersRequest request)
            {
                return Invoke<CancelledOrdersResponse>(new { request });
            }

            public void responseOrderStore(long vendor_id, string order_id, string store_sn)
            {
                Invoke<object>(new { vendor_id, order_id, store_sn });
            }

            public void confirmStoreDelivery(long vendor_id, string order_id, string store_sn, string package_no, long? estimate_delivery_time)
            {
                Invoke<object>(new { vendor_id, order_id, store_sn, package_no, estimate_delivery_time });
            }

            public OrderInvoiceQueryResp getOrderInvoice(int vendor_id, List<string> order_ids)
            {
                return Invoke<OrderInvoiceQueryResp>(new { vendor_id, order_ids });
            }
        }
    }
}
