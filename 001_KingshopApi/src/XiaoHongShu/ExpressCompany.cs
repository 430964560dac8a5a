using System.Collections.Generic;

namespace Kingshop.Api.XiaoHongShu
{
    //查询物流公司
    //{
    //    "success": true,
    //    "data": [
    //    {
    //        "express_company_code": "ZHONTONG",
    //        "express_company_name": "中通快递"
    //    },
    //    {
    //        "express_company_code": "YUANTONG",
    //        "express_company_name": "圆通速递"
    //    },
    //    {
    //        "express_company_code": "YUNDA",
    //        "express_company_name": "韵达快递"
    //    }
    //],
    //    "error_code": "0"
    //}
    public class ExpressCompanyData
    {
        public string express_company_code { get; set; }
        public string express_company_name { get; set; }
    }

    public class ExpressCompanyResult : BaseResult
    {
        public List<ExpressCompanyData> Data { get; set; }
    }
}
