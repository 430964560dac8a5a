using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using CommonExtend;
using DatabaseExtend;
using Newtonsoft.Json.Linq;

namespace Torvoza.Kingshop.NewDal
{
    public class KS2_RetailOrder
    {
        // Updates KS2_RetailOrder from a JSON object: each property is a column to set, and a property named
        // WHERE_Column selects the rows by Column. The change is logged in LogData under userNo. It runs on conn and
        // trans when the caller gives them, else on its own connection.
        public void DynamicUpdateRetailOrderByRetailOrderId(string json, string userNo, DbConnection conn, DbTransaction trans)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                JObject values = JObject.Parse(json);
                List<string> sets = new List<string>();
                List<string> wheres = new List<string>();
                string billNo = "";
                using (DbCommand cmd = db.GetSqlStringCommand(""))
                {
                    int i = 0;
                    foreach (JProperty property in values.Properties())
                    {
                        bool isWhere = property.Name.StartsWith("WHERE_");
                        string column = isWhere ? property.Name.Substring(6) : property.Name;
                        (isWhere ? wheres : sets).Add("[" + column + "] = @P" + i);
                        if (isWhere && billNo.Length == 0)
                        {
                            billNo = property.Value.ToString();
                        }
                        db.AddInParameter(cmd, "P" + i, DbType.String, property.Value.Type == JTokenType.Null ? (object)DBNull.Value : property.Value.ToString());
                        i++;
                    }
                    sb.AppendLine("UPDATE KS2_RetailOrder SET " + string.Join(", ", sets) + " WHERE " + string.Join(" AND ", wheres));
                    sb.AppendLine("INSERT INTO LogData(LogTypeID, UserNo, FileName, Source, Module, Action, BillNo, Version)");
                    sb.AppendLine("VALUES(0, @UserNo, 'Kingshop.Dal.dll', 'ObraZo', '零售订单', '修改', @BillNo, @Version)");
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    db.AddInParameter(cmd, "BillNo", DbType.AnsiString, billNo);
                    db.AddInParameter(cmd, "Version", DbType.AnsiString, Utils.Version);
                    cmd.CommandText = sb.ToString();
                    if (conn != null)
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        using (DbConnection connection = db.CreateConnection())
                        {
                            connection.Open();
                            cmd.Connection = connection;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_RetailOrder(DynamicUpdateRetailOrderByRetailOrderId)", ex, sb.ToString());
                throw;
            }
        }
    }
}
