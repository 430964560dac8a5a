namespace Torvoza.Kingshop.Api.AiKuCun
{
    public class ApiResponse
    {
        public bool success { get; set; }
        public string message { get; set; }
        public string code { get; set; }
    }
}
