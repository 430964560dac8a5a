// Stand-in for the VIP open platform SDK (vipapis.jitx, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Osp.Sdk.Api;

namespace vipapis.jitx
{
    public class GetDeliveryOrdersRequest
    {
        private long? start_time;
        private long? end_time;
        private int? vendor_id;
        private int? page;
        private int? limit;
        private List<string> cooperation_nos;

        public void SetStart_time(long? value) => start_time = value;
        public void SetEnd_time(long? value) => end_time = value;
        public void SetVendor_id(int? value) => vendor_id = value;
        public void SetPage(int? value) => page = value;
        public void SetLimit(int? value) => limit = value;
        public void SetCooperation_nos(List<string> value) => cooperation_nos = value;
    }

    public class GetDeliveryOrdersResponse
    {
        private int? total;
        private List<DeliveryOrder> delivery_orders;

        public int? GetTotal() => total;
        public List<DeliveryOrder> GetDelivery_orders() => delivery_orders;
    }

    public class DeliveryOrder
    {
        private string order_sn;
        private string vendor_id;
        private string status;
        private string status_remark;
        private string buyer_address;
        private string update_time;
        private string is_store_delivery;
        private List<DeliveryOrderDetail> delivery_order_details;
        private List<string> available_warehouses;

        public string GetOrder_sn() => order_sn;
        public string GetVendor_id() => vendor_id;
        public string GetStatus() => status;
        public string GetStatus_remark() => status_remark;
        public string GetBuyer_address() => buyer_address;
        public string GetUpdate_time() => update_time;
        public string GetIs_store_delivery() => is_store_delivery;
        public List<DeliveryOrderDetail> GetDelivery_order_details() => delivery_order_details;
        public List<string> GetAvailable_warehouses() => available_warehouses;
    }

    public class DeliveryOrderDetail
    {
        private string brand_name;
        private string product_name;
        private string size;
        private string barcode;
        private int? quantity;
        private string po_no;
        private string cooperation_no;

        public string GetBrand_name() => brand_name;
        public string GetProduct_name() => product_name;
        public string GetSize() => size;
        public string GetBarcode() => barcode;
        public int? GetQuantity() => quantity;
        public string GetPo_no() => po_no;
        public string GetCooperation_no() => cooperation_no;
    }

    public class MutilWarehousingOrderRequest
    {
    }

    public class MutilWarehousingOrderResponse
    {
    }

    public class FeedbackDeliveryResultRequest
    {
        private int? vendor_id;
        private List<FeedbackDeliveryResult> results;

        public void SetVendor_id(int? value) => vendor_id = value;
        public void SetResults(List<FeedbackDeliveryResult> value) => results = value;
    }

    public class FeedbackDeliveryResult
    {
        private string order_sn;
        private string feedback_status;
        private string warehouse;

        public void SetOrder_sn(string value) => order_sn = value;
        public void SetFeedback_status(string value) => feedback_status = value;
        public void SetWarehouse(string value) => warehouse = value;
    }

    public class FeedbackDeliveryResultResponse
    {
        private string order_sn;
        private string code;
        private string msg;
        private string status;

        public string GetOrder_sn() => order_sn;
        public string GetCode() => code;
        public string GetMsg() => msg;
        public string GetStatus() => status;
    }

    public class GetChangeWarehouseWorkflowReq
    {
        private long? start_time;
        private long? end_time;
        private int? vendor_id;
        private int? page;
        private int? pageSize;

        public void SetStart_time(long? value) => start_time = value;
        public void SetEnd_time(long? value) => end_time = value;
        public void SetVendor_id(int? value) => vendor_id = value;
        public void SetPage(int? value) => page = value;
        public void SetPageSize(int? value) => pageSize = value;
    }

    public class GetChangeWarehouseWorkflowResp
    {
        private int? total;
        private List<GetChangeWarehouseWorkflowResult> results;

        public int? GetTotal() => total;
        public List<GetChangeWarehouseWorkflowResult> GetResults() => results;
    }

    public class GetChangeWarehouseWorkflowResult
    {
        private string order_sn;
        private string vendor_id;
        private string request_id;
        private string workflow_sn;
        private string old_delivery_warehouse;
        private string new_delivery_warehouse;
        private string workflow_state;
        private long? update_time;
        private string reject_remark;

        public string GetOrder_sn() => order_sn;
        public string GetVendor_id() => vendor_id;
        public string GetRequest_id() => request_id;
        public string GetWorkflow_sn() => workflow_sn;
        public string GetOld_delivery_warehouse() => old_delivery_warehouse;
        public string GetNew_delivery_warehouse() => new_delivery_warehouse;
        public string GetWorkflow_state() => workflow_state;
        public long? GetUpdate_time() => update_time;
        public string GetReject_remark() => reject_remark;
    }

    public class OrderRequest
    {
    }

    public class GetOrdersByOrderSnRequest
    {
    }

    public class GetOrdersResponse
    {
    }

    public class ShipRequest
    {
    }

    public class ShipResponse
    {
    }

    public class JitXServiceHelper
    {
        public class JitXServiceClient : OspServiceClient
        {
            public MutilWarehousingOrderResponse getDeliveryOrdersForMutiSys(MutilWarehousingOrderRequest request)
            {
                return Invoke<MutilWarehousingOrderResponse>(new { request });
            }

            public GetDeliveryOrdersResponse getDeliveryOrders(GetDeliveryOrdersRequest request)
            {
                return Invoke<GetDeliveryOrdersResponse>(new { request });
            }

            public GetChangeWarehouseWorkflowResp getChangeWarehouseWorkflows(GetChangeWarehouseWorkflowReq request)
            {
                return Invoke<GetChangeWarehouseWorkflowResp>(new { request });
            }

            public List<FeedbackDeliveryResultResponse> feedbackDeliveryResult(FeedbackDeliveryResultRequest request)
            {
                return Invoke<List<FeedbackDeliveryResultResponse>>(new { request });
            }

            public GetOrdersResponse getJitXOrdersForMutiSys(OrderRequest request)
            {
                return Invoke<GetOrdersResponse>(new { request });
            }

            public GetOrdersResponse getOrdersByOrderSn(GetOrdersByOrderSnRequest request)
            {
                return Invoke<GetOrdersResponse>(new { request });
            }

            public ShipResponse ship(ShipRequest request)
            {
                return Invoke<ShipResponse>(new { request });
            }
        }
    }
}
