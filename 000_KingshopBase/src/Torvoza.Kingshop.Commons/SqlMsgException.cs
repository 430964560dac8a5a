using System;

namespace Torvoza.Kingshop.Commons
{
    public class SqlMsgException : Exception
    {
        public string sql;
    }
}
