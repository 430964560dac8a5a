using Newtonsoft.Json;

namespace Kingshop.Api.CaiNiao
{
    /// <summary>
    /// 电子面单取消返回对象
    /// </summary>
    public class CainiaoWaybillIiCancelResponse : CainiaoBaseResponse
    {
        /// <summary>
        /// 物流订单信息
        /// </summary>
        [JsonProperty("discardResult")]
        public bool DiscardResult { get; set; }     
    }
}
