using System.Data;
using System.Data.Common;
using System.Text;
using DatabaseExtend;

namespace Kingshop.Tool
{
    public class Tool
    {
        // SELECT fields FROM tableName WHERE 1=1 where; where starts with "AND". No caller shows what the last
        // argument changes; it is not used.
        public static DataSet GetTableData(string tableName, string fields, string where, bool unused)
        {
            return Torvoza.Common.Dal.Commons.GetTableData(tableName, fields, where);
        }

        // The database is version 3.0 unless the table Accounting has the column AccountingID (3.1), as KS2_Customer reads it.
        public static bool IsVersion30()
        {
            return !Dal.Tool.ExistColumn("Accounting", "AccountingID");
        }

        public static bool ExistColumn(string tableName, string columnName)
        {
            return Dal.Tool.ExistColumn(tableName, columnName);
        }

        public static void CreateIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string columnName)
        {
            Dal.Tool.CreateIndex(db, conn, sb, tableName, columnName);
        }

        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string columnName)
        {
            CreateClusteredIndex(db, conn, null, sb, tableName, columnName);
        }

        public static void CreateClusteredIndex(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tableName, string columnName)
        {
            sb.Length = 0;
            sb.AppendLine(string.Format("CREATE CLUSTERED INDEX IX_{1} ON [{0}]({1})", tableName, columnName));
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
