using System.Data;

namespace Torvoza.Core
{
    public class ResultDataSet : Result
    {
        public DataSet Result { get; set; }
    }
}
