// Stand-in for the VIP open platform SDK (vipapis.inventory, not served by any registry): only the members this project calls.
using System.Collections.Generic;
using Osp.Sdk.Api;

namespace vipapis.inventory
{
    public class GetScheduleSkuListCriteria
    {
        private int? vendor_id;
        private int? cooperation_no;
        private int? business_type;

        public void SetVendor_id(int? value) => vendor_id = value;
        public void SetCooperation_no(int? value) => cooperation_no = value;
        public void SetBusiness_type(int? value) => business_type = value;
    }

    public class GetScheduleSkuListResult
    {
        private bool? has_next;
        private List<ScheduleSku> list;

        public bool? GetHas_next() => has_next;
        public List<ScheduleSku> GetList() => list;
    }

    public class ScheduleSku
    {
        private string sn;
        private string barcode;
        private string product_name;
        private string selling_status;

        public string GetSn() => sn;
        public string GetBarcode() => barcode;
        public string GetProduct_name() => product_name;
        public string GetSelling_status() => selling_status;
    }

    public class InventoryServiceHelper
    {
        public class InventoryServiceClient : OspServiceClient
        {
            public GetScheduleSkuListResult getSkuList(GetScheduleSkuListCriteria criteria, int? page, int? limit)
            {
                return Invoke<GetScheduleSkuListResult>(new { criteria, page, limit });
            }
        }
    }
}
