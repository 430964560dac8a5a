namespace Torvoza.Core
{
    public class Result
    {
        public int Code { get; set; }
        public string Message { get; set; }
    }
}
