using Newtonsoft.Json;

namespace Kingshop.Api.CaiNiao
{
    /// <summary>
    /// 基础响应类
    /// </summary>
    public abstract class CainiaoBaseResponse
    {
        /// <summary>
        /// 成功标识
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>
        /// 错误码
        /// </summary>
        [JsonProperty("errorCode")]
        public string ErrorCode { get; set; }

        /// <summary>
        /// 错误消息
        /// </summary>
        [JsonProperty("errorMsg")]
        public string ErrorMsg { get; set; }
    }
}
