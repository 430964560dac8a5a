/*
 * Envelopes for API responses: BaseModel carries a string error_code and error_msg, NewBaseModel
 * an int code and msg, and each generic form adds a Data payload.
 */
namespace Kingshop.Api.XiaoHongShu
{
    public class BaseModel
    {
        public string error_code { get; set; }
        public string error_msg { get; set; }
        public bool success { get; set; }
    }

    public class BaseModel<T> : BaseModel
    {
        public T Data { get; set; }
    }

    public class NewBaseModel
    {
        public int code { get; set; }
        public string msg { get; set; }
        public bool success { get; set; }
    }

    public class NewBaseModel<T> : NewBaseModel
    {
        public T Data { get; set; }
    }
}
