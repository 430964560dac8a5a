using System.Data;

namespace Kingshop.Dal
{
    public class FindParameter
    {
        public string Name { get; set; }
        public DbType DbType { get; set; }
        public object Value { get; set; }
    }
}
