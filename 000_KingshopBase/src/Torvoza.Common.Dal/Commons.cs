using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using DatabaseExtend;

namespace Torvoza.Common.Dal
{
    public static class Commons
    {
        // The first value of the query; the parameters are passed as text.
        public static object GetScalar(string sql, Dictionary<string, string> parameters = null)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                if (parameters != null)
                {
                    foreach (KeyValuePair<string, string> parameter in parameters)
                    {
                        db.AddInParameter(cmd, parameter.Key, DbType.AnsiString, parameter.Value);
                    }
                }
                return db.ExecuteScalar(cmd);
            }
        }

        // SELECT fields FROM tableName WHERE 1=1 where; where starts with "AND".
        public static DataSet GetTableData(string tableName, string fields, string where)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT " + fields + " FROM [" + tableName + "] WHERE 1=1 " + where))
            {
                return db.ExecuteDataSet(cmd);
            }
        }

        // The Data of the system option with this Name; "" when there is none.
        public static string GetOptionDataByName(string name)
        {
            return CommonExtend.ConvertService.ConvertToString(GetScalar("SELECT [Data] FROM Options WHERE Name=@Name", new Dictionary<string, string> { { "Name", name } }));
        }

        public static bool ExistTable(string tableName)
        {
            return CommonExtend.ConvertService.ConvertToString(GetScalar("SELECT OBJECT_ID(@TableName, N'U')", new Dictionary<string, string> { { "TableName", tableName } })).Length > 0;
        }
    }
}
