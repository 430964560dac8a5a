/*
 * Supplies a user number and key read from the first row of KS2_RightKey and caches them in static
 * fields. A getter queries only while its field is null or empty, and one query fills both fields,
 * so reading PcID also primes UserKey. The setters replace the cached values without touching the
 * database.
 */
using DatabaseExtend;
using Kingshop.Safe.Controller;
using Torvoza.Core;
using System;
using System.Linq;

namespace Kingshop.Dal
{
    public class KS2_TaoBaoSafe
    {
        private static string pcID;
        private static string userKey;
        public static string PcID
        {
            get 
            {
                if (String.IsNullOrEmpty(pcID))
                    GetTaobaoUserKey();
                return pcID; 
            }
            set { pcID = value; }
        }

        public static string UserKey
        {
            get 
            {
                if (String.IsNullOrEmpty(userKey))
                    GetTaobaoUserKey();
                return userKey; 
            }
            set { userKey = value; }
        }

        private static void GetTaobaoUserKey()
        {
             Database database = DatabaseService.NewDatabase();
             using (var sqlConnection = database.CreateConnection())
             {
                 sqlConnection.Open();
                 string sql = @"select top 1 UserNo,UserKey from KS2_RightKey";
                 
                 using (var sqlCommand = database.GetSqlStringCommand(sql))
                 {
                     sqlCommand.Connection = sqlConnection;
                     var dt = database.ExecuteDataSet(sqlCommand).Tables[0];
                     // With no rows, neither field changes, so the values stay empty and the next
                     // read queries again.
                     if (dt != null && dt.Rows.Count > 0)
                     {
                         pcID = dt.Rows[0]["UserNo"].ToString();
                         userKey = dt.Rows[0]["UserKey"].ToString();
                     }
                 }
             }
        }
    }
}
