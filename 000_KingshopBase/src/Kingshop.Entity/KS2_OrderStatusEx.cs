using System;
using System.Data;

namespace Kingshop.Entity
{
    public class KS2_OrderStatusEx
    {
        public int ID { get; set; }
        public string MappingID { get; set; }

        public KS2_OrderStatusEx(IDataReader dr)
        {
            ID = Convert.ToInt32(dr["ID"]);
            MappingID = Convert.ToString(dr["MappingID"]);
        }
    }
}
