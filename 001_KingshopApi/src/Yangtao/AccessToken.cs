using System;

namespace Kingshop.Api.Yangtao
{
    /// <summary>
    /// 访问令牌
    /// </summary>
    public class AccessToken
    {
        /// <summary>
        /// 过期时间
        /// </summary>
        public long ExpiresIn { get; set; }

        /// <summary>
        /// 令牌
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// 申请时间
        /// </summary>
        public DateTime ApplyTime { get; set; }
    }
}
