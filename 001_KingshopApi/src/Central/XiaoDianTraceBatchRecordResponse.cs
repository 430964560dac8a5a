using System.Collections.Generic;

namespace Kingshop.Api.Central
{
    /// <summary>
    /// Failures come back per order in error_traces rather than failing the whole batch.
    /// </summary>
    public class XiaoDianTraceBatchRecordResponse
    {
        /// <summary>
        /// 推送失败的order_id和message
        /// 返回非200状态码或接口返回为空时为失败
        /// 当接口返回不为空，错误结果array为空时认为成功
        /// </summary>
        public List<XiaoDianTraceBatchRecordErrorTrace> error_traces { get; set; }
    }

    /// <summary>
    /// Carries both a string status and a numeric status_code for each failed order.
    /// </summary>
    public class XiaoDianTraceBatchRecordErrorTrace
    {
        /// <summary>
        /// 小店订单 id
        /// </summary>
        public string order_id { get; set; }
        /// <summary>
        /// 失败原因对应状态码
        /// </summary>
        public string status { get; set; }
        /// <summary>
        /// 错误原因
        /// </summary>
        public string status_message { get; set; }
        /// <summary>
        /// 错误码
        /// </summary>
        public int status_code { get; set; }
    }
}
