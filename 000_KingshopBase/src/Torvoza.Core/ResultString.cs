namespace Torvoza.Core
{
    public class ResultString : Result
    {
        public string Result { get; set; }
    }
}
