namespace Kingshop.Api.KaoLa
{
    /// <summary>
    /// 订单物流信息
    /// </summary>
    public class OrderExpress
    {
        /// <summary>
        /// 物流公司代码
        /// </summary>
        public string express_company_code { get; set; }

        /// <summary>
        /// 物流单号
        /// </summary>
        public string express_no { get; set; }



    }
}
