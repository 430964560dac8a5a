/*
 * Generic reply envelope: code, msg and the sub codes report the outcome, and data holds the
 * payload of type T.
 */
namespace Kingshop.Api.Central
{
    public class XiaoDianResponse<T>
    {
        public int code { get; set; }
        public string msg { get; set; }
        public string sub_code { get; set; }
        public string sub_msg { get; set; }
        public string log_id { get; set; }

        public T data { get; set; }
    }
}
