using System.Data;

namespace Torvoza.Core
{
    public class ResultDataTable : Result
    {
        public DataTable Result { get; set; }
    }
}
