namespace Kingshop.Entity
{
    public class ApiResult
    {
        public int Code { get; set; }
        public string Msg { get; set; }
    }
}
