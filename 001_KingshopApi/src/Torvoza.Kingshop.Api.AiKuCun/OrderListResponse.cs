namespace Torvoza.Kingshop.Api.AiKuCun
{
    public class OrderListResponse : ApiResponse
    {
        public OrderListData data { get; set; }
    }
}
