using System;

namespace Kingshop.Api.Central
{
    /// <summary>
    /// A session key with its lifetime and the time it was requested.
    /// </summary>
    public class AccessToken
    {
        /// <summary>
        /// SessionKey有效时长
        /// </summary>
        public long ExpiresIn { get; set; }
        /// <summary>
        /// SessionKey
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// Token申请时间
        /// </summary>
        public DateTime ApplyTime { get; set;}
    }
}
