// Stand-in for the VIP open platform SDK (vipapis.vreturn, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Osp.Sdk.Api;
using vipapis.common;

namespace vipapis.vreturn
{
    public class GetReturnInfoResponse
    {
        private int? total;
        private List<ReturnInfo> returnInfos;

        public int? GetTotal() => total;
        public List<ReturnInfo> GetReturnInfos() => returnInfos;
    }

    public class ReturnInfo
    {
        private string return_sn;
        private string warehouse;
        private string return_type;
        private string pay_type;
        private string consignee;
        private string country;
        private string state;
        private string city;
        private string region;
        private string town;
        private string address;
        private string postcode;
        private string telephone;
        private string mobile;
        private string to_email;
        private string cc_email;
        private string self_reference;

        public string GetReturn_sn() => return_sn;
        public string GetWarehouse() => warehouse;
        public string GetReturn_type() => return_type;
        public string GetPay_type() => pay_type;
        public string GetConsignee() => consignee;
        public string GetCountry() => country;
        public string GetState() => state;
        public string GetCity() => city;
        public string GetRegion() => region;
        public string GetTown() => town;
        public string GetAddress() => address;
        public string GetPostcode() => postcode;
        public string GetTelephone() => telephone;
        public string GetMobile() => mobile;
        public string GetTo_email() => to_email;
        public string GetCc_email() => cc_email;
        public string GetSelf_reference() => self_reference;
    }

    public class GetReturnDetailResponse
    {
        private int? total;
        private List<ReturnDeliveryInfo> returnDeliveryInfos;

        public int? GetTotal() => total;
        public List<ReturnDeliveryInfo> GetReturnDeliveryInfos() => returnDeliveryInfos;
    }

    public class ReturnDeliveryInfo
    {
        private string return_sn;
        private string out_time;
        private int? total_cases;
        private int? total_skus;
        private List<ReturnDeliveryDetail> delivery_list;

        public string GetReturn_sn() => return_sn;
        public string GetOut_time() => out_time;
        public int? GetTotal_cases() => total_cases;
        public int? GetTotal_skus() => total_skus;
        public List<ReturnDeliveryDetail> GetDelivery_list() => delivery_list;
    }

    public class ReturnDeliveryDetail
    {
        private string po_no;
        private string grade;
        private string product_name;
        private string barcode;
        private int? qty;
        private string box_no;

        public string GetPo_no() => po_no;
        public string GetGrade() => grade;
        public string GetProduct_name() => product_name;
        public string GetBarcode() => barcode;
        public int? GetQty() => qty;
        public string GetBox_no() => box_no;
    }

    public class VendorReturnServiceHelper
    {
        public class VendorReturnServiceClient : OspServiceClient
        {
            public GetReturnInfoResponse getReturnInfo(int vendor_id, Warehouse warehouse, string return_sn, string st_time, string et_time, int? page, int? limit, string return_type)
            {
                return Invoke<GetReturnInfoResponse>(new { vendor_id, warehouse, return_sn, st_time, et_time, page, limit, return_type });
            }

            public GetReturnDetailResponse getReturnDetail(int vendor_id, Warehouse warehouse, string return_sn, string st_time, string et_time, int? page, int? limit)
            {
                return Invoke<GetReturnDetailResponse>(new { vendor_id, warehouse, return_sn, st_time, et_time, page, limit });
            }
        }
    }
}
