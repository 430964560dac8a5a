// Stand-in for the VIP open platform SDK (vipapis.delivery, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Osp.Sdk.Api;

namespace vipapis.delivery
{
    public class GetSkuPriceRequest
    {
        private int? vendor_id;
        private string po_no;
        private List<string> barcodes;
        private string effective_time;

        public void SetVendor_id(int? value) => vendor_id = value;
        public void SetPo_no(string value) => po_no = value;
        public void SetBarcodes(List<string> value) => barcodes = value;
        public void SetEffective_time(string value) => effective_time = value;
    }

    public class GetSkuPriceResponse
    {
        private List<PriceInfo> price_list;

        public List<PriceInfo> GetPrice_list() => price_list;
    }

    public class PriceInfo
    {
        private string barcode;
        private string actual_unit_price;
        private string actual_market_price;

        public string GetBarcode() => barcode;
        public string GetActual_unit_price() => actual_unit_price;
        public string GetActual_market_price() => actual_market_price;
    }

    public class OrderReturnResponse
    {
        private int? total;
        private List<OrderReturn> order_return_list;

        public int? GetTotal() => total;
        public List<OrderReturn> GetOrder_return_list() => order_return_list;
    }

    public class OrderReturn
    {
        private string order_id;
        private int? return_type;
        private string return_reason;
        private string return_time;

        public string GetOrder_id() => order_id;
        public int? GetReturn_type() => return_type;
        public string GetReturn_reason() => return_reason;
        public string GetReturn_time() => return_time;
    }

    public class ReturnOrderDetailsRequest
    {
        private int? vendor_id;
        private string order_id;

        public void SetVendor_id(int? value) => vendor_id = value;
        public void SetOrder_id(string value) => order_id = value;
    }

    public class OrderReturnDetailResponse
    {
        private List<OrderReturnDetail> order_return_detail_list;

        public List<OrderReturnDetail> GetOrder_return_detail_list() => order_return_detail_list;
    }

    public class OrderReturnDetail
    {
        private string order_return_id;
        private string refund_amount;
        private List<ReturnGoodsDetail> return_goods_details;

        public string GetOrder_return_id() => order_return_id;
        public string GetRefund_amount() => refund_amount;
        public List<ReturnGoodsDetail> GetReturn_goods_details() => return_goods_details;
    }

    public class ReturnGoodsDetail
    {
        private string barcode;
        private int? amount;

        public string GetBarcode() => barcode;
        public int? GetAmount() => amount;
    }

    public class ConfirmReturnResultRequest
    {
    }

    public class JitDeliveryServiceHelper
    {
        public class JitDeliveryServiceClient : OspServiceClient
        {
            public GetSkuPriceResponse getSkuPriceInfo(GetSkuPriceRequest request)
            {
                return Invoke<GetSkuPriceResponse>(new { request });
            }
        }
    }

    public class DvdDeliveryServiceHelper
    {
        public class DvdDeliveryServiceClient : OspServiceClient
        {
            public OrderReturnResponse getOrderReturnList(string st_time, string et_time, long vendor_id, string order_id, int? return_type, int? page, int? limit)
            {
                return Invoke<OrderReturnResponse>(new { st_time, et_time, vendor_id, order_id, return_type, page, limit });
            }

            public OrderReturnDetailResponse getOrderReturnDetails(ReturnOrderDetailsRequest request)
            {
                return Invoke<OrderReturnDetailResponse>(new { request });
            }

            public void confirmReturnResult(ConfirmReturnResultRequest request)
            {
                Invoke<object>(new { request });
            }
        }
    }
}
