using System;

namespace Torvoza.Kingshop.Commons
{
    public class SqlMsgException : Exception
    {
        public string sql;

        public SqlMsgException(string message, string sql, Exception innerException = null) : base(message, innerException)
        {
            this.sql = sql;
        }
    }
}
