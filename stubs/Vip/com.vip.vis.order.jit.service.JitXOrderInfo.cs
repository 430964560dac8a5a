// Stand-in for the VIP open platform SDK (com.vip.vis.order.jit.service.JitXOrderInfo, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Osp.Sdk.Api;

namespace com.vip.vis.order.jit.service.JitXOrderInfo
{
    public class GetJitXOrdersParam
    {
        private int? vendor_id;
        private long? start_time;
        private long? end_time;
        private int? page;
        private int? limit;
        private List<string> cooperation_nos;
        private List<string> order_sns;

        public void SetVendor_id(int? value) => vendor_id = value;
        public void SetStart_time(long? value) => start_time = value;
        public void SetEnd_time(long? value) => end_time = value;
        public void SetPage(int? value) => page = value;
        public void SetLimit(int? value) => limit = value;
        public void SetCooperation_nos(List<string> value) => cooperation_nos = value;
        public void SetOrder_sns(List<string> value) => order_sns = value;
    }

    public class JitXOrdersResp
    {
        private int? total;
        private List<JitxOrder> orders;

        public int? GetTotal() => total;
        public List<JitxOrder> GetOrders() => orders;
    }

    public class JitxOrder
    {
        private string order_sn;
        private string remark;
        private string cod_type;
        private string cod_money;
        private string order_status;
        private string buyer;
        private string buyer_province;
        private string buyer_city;
        private string buyer_county;
        private string buyer_address;
        private string buyer_postcode;
        private string buyer_mobile;
        private string buyer_tel;
        private string carrier_code;
        private string parent_order_sn;
        private string delivery_warehouse;
        private string is_store_delivery;
        private string merged_code;
        private string merged_sn;
        private string add_time;
        private string delivery_kpi_start_time;
        private int? order_type;
        private int? is_forbidden_delivery;
        private List<JitxOrderGood> order_goods;
        private List<JitxOrderAction> action_list;

        public string GetOrder_sn() => order_sn;
        public string GetRemark() => remark;
        public string GetCod_type() => cod_type;
        public string GetCod_money() => cod_money;
        public string GetOrder_status() => order_status;
        public string GetBuyer() => buyer;
        public string GetBuyer_province() => buyer_province;
        public string GetBuyer_city() => buyer_city;
        public string GetBuyer_county() => buyer_county;
        public string GetBuyer_address() => buyer_address;
        public string GetBuyer_postcode() => buyer_postcode;
        public string GetBuyer_mobile() => buyer_mobile;
        public string GetBuyer_tel() => buyer_tel;
        public string GetCarrier_code() => carrier_code;
        public string GetParent_order_sn() => parent_order_sn;
        public string GetDelivery_warehouse() => delivery_warehouse;
        public string GetIs_store_delivery() => is_store_delivery;
        public string GetMerged_code() => merged_code;
        public string GetMerged_sn() => merged_sn;
        public string GetAdd_time() => add_time;
        public string GetDelivery_kpi_start_time() => delivery_kpi_start_time;
        public int? GetOrder_type() => order_type;
        public int? GetIs_forbidden_delivery() => is_forbidden_delivery;
        public List<JitxOrderGood> GetOrder_goods() => order_goods;
        public List<JitxOrderAction> GetAction_list() => action_list;
    }

    public class JitxOrderGood
    {
        private int? quantity;
        private string price;
        private string product_name;
        private string barcode;
        private string po_no;
        private string cooperation_no;
        private string quality_check_type;
        private List<JitxOrderCheckItem> check_items;

        public int? GetQuantity() => quantity;
        public string GetPrice() => price;
        public string GetProduct_name() => product_name;
        public string GetBarcode() => barcode;
        public string GetPo_no() => po_no;
        public string GetCooperation_no() => cooperation_no;
        public string GetQuality_check_type() => quality_check_type;
        public List<JitxOrderCheckItem> GetCheck_items() => check_items;
    }

    public class JitxOrderCheckItem
    {
        private string problem_desc;
        private string first_classification;
        private string second_classification;
        private string third_classification;
        private string order_label;

        public string GetProblem_desc() => problem_desc;
        public string GetFirst_classification() => first_classification;
        public string GetSecond_classification() => second_classification;
        public string GetThird_classification() => third_classification;
        public string GetOrder_label() => order_label;
    }

    public class JitxOrderAction
    {
        private string action_code;
        private string action_name;

        public string GetAction_code() => action_code;
        public string GetAction_name() => action_name;
    }

    public class ShipRequest
    {
        private int? vendor_id;
        private List<Ship> ships;

        public void SetVendor_id(int? value) => vendor_id = value;
        public void SetShips(List<Ship> value) => ships = value;
    }

    public class Ship
    {
        private string order_sn;
        private string delivery_warehouse;
        private int? total_package;
        private List<string> merged_order_sns;
        private List<Package> packages;

        public void SetOrder_sn(string value) => order_sn = value;
        public void SetDelivery_warehouse(string value) => delivery_warehouse = value;
        public void SetTotal_package(int? value) => total_package = value;
        public void SetMerged_order_sns(List<string> value) => merged_order_sns = value;
        public void SetPackages(List<Package> value) => packages = value;
    }

    public class Package
    {
        private string package_no;
        private int? box_no;
        private long? oqc_date;
        private string transport_no;
        private List<PackageDetail> details;

        public void SetPackage_no(string value) => package_no = value;
        public void SetBox_no(int? value) => box_no = value;
        public void SetOqc_date(long? value) => oqc_date = value;
        public void SetTransport_no(string value) => transport_no = value;
        public void SetDetails(List<PackageDetail> value) => details = value;
    }

    public class PackageDetail
    {
        private string barcode;
        private int? quantity;
        private string trade_id;

        public void SetBarcode(string value) => barcode = value;
        public void SetQuantity(int? value) => quantity = value;
        public void SetTrade_id(string value) => trade_id = value;
    }

    public class ShipResponse
    {
        private int? success_num;
        private List<ShipResult> failed_list;

        public int? GetSuccess_num() => success_num;
        public List<ShipResult> GetFailed_list() => failed_list;
    }

    public class ShipResult
    {
        private string msg;

        public string GetMsg() => msg;
    }

    public class JitXOrderInfoServiceHelper
    {
        public class JitXOrderInfoServiceClient : OspServiceClient
        {
            public JitXOrdersResp getJitXOrders(GetJitXOrdersParam request)
            {
                return Invoke<JitXOrdersResp>(new { request });
            }

            public ShipResponse jitXShip(ShipRequest request)
            {
                return Invoke<ShipResponse>(new { request });
            }
        }
    }
}
