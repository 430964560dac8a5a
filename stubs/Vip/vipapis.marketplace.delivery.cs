// Stand-in for the VIP open platform SDK (vipapis.marketplace.delivery, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Osp.Sdk.Api;

namespace vipapis.marketplace.delivery
{
    public class GetOrdersRequest
    {
        private string query_start_time;
        private string query_end_time;
        private int? page;
        private int? limit;
        private List<string> order_ids;

        public void SetQuery_start_time(string value) => query_start_time = value;
        public void SetQuery_end_time(string value) => query_end_time = value;
        public void SetPage(int? value) => page = value;
        public void SetLimit(int? value) => limit = value;
        public void SetOrder_ids(List<string> value) => order_ids = value;
    }

    public class GetOrdersResponse
    {
        private int? total;
        private List<SovOrder> orders;

        public int? GetTotal() => total;
        public List<SovOrder> GetOrders() => orders;
    }

    public class SovOrder
    {
        private string order_id;
        private string status;
        private string receiver_name;
        private string receiver_address;
        private string receiver_mobile;
        private string receiver_phone;
        private string receiver_zip;
        private string receiver_state;
        private string receiver_city;
        private string receiver_district;
        private string remark;
        private string invoice_title;
        private string invoice_type;
        private string invoice_amount;
        private string tax_pay_no;
        private string payable_fee;
        private string post_fee;
        private string discount_fee;
        private string ex_discount_fee;
        private string created;
        private string pay_type;
        private string is_export;
        private int? shipping_method;

        public string GetOrder_id() => order_id;
        public string GetStatus() => status;
        public string GetReceiver_name() => receiver_name;
        public string GetReceiver_address() => receiver_address;
        public string GetReceiver_mobile() => receiver_mobile;
        public string GetReceiver_phone() => receiver_phone;
        public string GetReceiver_zip() => receiver_zip;
        public string GetReceiver_state() => receiver_state;
        public string GetReceiver_city() => receiver_city;
        public string GetReceiver_district() => receiver_district;
        public string GetRemark() => remark;
        public string GetInvoice_title() => invoice_title;
        public string GetInvoice_type() => invoice_type;
        public string GetInvoice_amount() => invoice_amount;
        public string GetTax_pay_no() => tax_pay_no;
        public string GetPayable_fee() => payable_fee;
        public string GetPost_fee() => post_fee;
        public string GetDiscount_fee() => discount_fee;
        public string GetEx_discount_fee() => ex_discount_fee;
        public string GetCreated() => created;
        public string GetPay_type() => pay_type;
        public string GetIs_export() => is_export;
        public int? GetShipping_method() => shipping_method;
    }

    public class OrderDetail
    {
        private List<OrderProduct> order_products;

        public List<OrderProduct> GetOrder_products() => order_products;
    }

    public class OrderProduct
    {
        private string sku_id;
        private string outer_sku_id;
        private string title;
        private string price;
        private string num;
        private string goods_line_money;

        public string GetSku_id() => sku_id;
        public string GetOuter_sku_id() => outer_sku_id;
        public string GetTitle() => title;
        public string GetPrice() => price;
        public string GetNum() => num;
        public string GetGoods_line_money() => goods_line_money;
    }

    public class ExportOrderByIdRequest
    {
        private List<string> order_ids;

        public void SetOrder_ids(List<string> value) => order_ids = value;
    }

    public class ExportOrderByIdResponse
    {
    }

    public class ShipRequest
    {
        private List<ShipInfo> ships;

        public void SetShips(List<ShipInfo> value) => ships = value;
    }

    public class ShipInfo
    {
        private string order_id;
        private int? package_type;
        private string carrier_code;
        private string carrier_name;
        private List<ShipPackage> packages;

        public void SetOrder_id(string value) => order_id = value;
        public void SetPackage_type(int? value) => package_type = value;
        public void SetCarrier_code(string value) => carrier_code = value;
        public void SetCarrier_name(string value) => carrier_name = value;
        public void SetPackages(List<ShipPackage> value) => packages = value;
    }

    public class ShipPackage
    {
        private string transport_no;
        private string carrier_code;
        private List<ShipPackageProduct> package_product_list;

        public void SetTransport_no(string value) => transport_no = value;
        public void SetCarrier_code(string value) => carrier_code = value;
        public void SetPackage_product_list(List<ShipPackageProduct> value) => package_product_list = value;
    }

    public class ShipPackageProduct
    {
        private string sku_id;
        private int? amount;

        public void SetSku_id(string value) => sku_id = value;
        public void SetAmount(int? value) => amount = value;
    }

    public class ShipResponse
    {
        private int? success_num;
        private int? fail_num;
        private List<ShipResult> fail_data;

        public int? GetSuccess_num() => success_num;
        public int? GetFail_num() => fail_num;
        public List<ShipResult> GetFail_data() => fail_data;
    }

    public class ShipResult
    {
        private string result_desc;

        public string GetResult_desc() => result_desc;
    }

    public class BatchGetCancelInfoRequest
    {
        private string order_id;

        public void SetOrder_id(string value) => order_id = value;
    }

    public class BatchGetCancelInfoResponse
    {
        private List<CancelInfo> cancelInfos;

        public List<CancelInfo> GetCancelInfos() => cancelInfos;
    }

    public class CancelInfo
    {
        private int? audit_status;

        public int? GetAudit_status() => audit_status;
    }

    public class SovDeliveryServiceHelper
    {
        public class SovDeliveryServiceClient : OspServiceClient
        {
            public GetOrdersResponse getOrders(GetOrdersRequest request)
            {
                return Invoke<GetOrdersResponse>(new { request });
            }

            public List<OrderDetail> getOrderDetail(List<string> order_ids, string fields)
            {
                return Invoke<List<OrderDetail>>(new { order_ids, fields });
            }

            public ExportOrderByIdResponse exportOrderById(ExportOrderByIdRequest request)
            {
                return Invoke<ExportOrderByIdResponse>(new { request });
            }

            public ShipResponse ship(ShipRequest request)
            {
                return Invoke<ShipResponse>(new { request });
            }

            public BatchGetCancelInfoResponse batchGetCancelInfo(BatchGetCancelInfoRequest request)
            {
                return Invoke<BatchGetCancelInfoResponse>(new { request });
            }
        }
    }
}
