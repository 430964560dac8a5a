namespace Torvoza.Core
{
    public class ResultObject : Result
    {
        public object Result { get; set; }
    }
}
