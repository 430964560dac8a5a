using System;
using System.Data;
using System.Data.Common;
using CommonExtend;
using DatabaseExtend;

namespace Torvoza.Kingshop.NewDal
{
    public class KS2_Customer
    {
        public DataRow GetApiInfo(string ksCustomer_ID)
        {
            return new global::Kingshop.Dal.KS2_Customer().GetApiInfo(ksCustomer_ID);
        }

        // The platform's exchange statuses (MappingID) with their local status and delivery rules.
        public DataSet GetExchangeOrderStatus(int platformID)
        {
            return GetStatusAdd("KS2_ExchangeOrderStatusAdd", platformID);
        }

        // The platform's resend statuses (MappingID) with their local status and delivery rules.
        public DataSet GetResendOrderStatus(int platformID)
        {
            return GetStatusAdd("KS2_ResendOrderStatusAdd", platformID);
        }

        private static DataSet GetStatusAdd(string tableName, int platformID)
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "SELECT * FROM " + tableName + " WHERE PlatformID = @PlatformID";
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand cmd = db.GetSqlStringCommand(sql))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "PlatformID", DbType.Int32, platformID);
                        return db.ExecuteDataSet(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Customer(GetStatusAdd)", ex, sql);
                throw;
            }
        }
    }
}
