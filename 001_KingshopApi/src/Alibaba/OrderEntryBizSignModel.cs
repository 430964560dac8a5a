/*
 * Serializable holder for a single long value named Sign.
 */
using System;

namespace Kingshop.Api.Alibaba
{
    /// <summary>
    ///OrderEntryBizSignModel 的摘要说明
    /// </summary>
    [Serializable()]
    public class OrderEntryBizSignModel
    {
        public long Sign { get; set; }
    }
}
