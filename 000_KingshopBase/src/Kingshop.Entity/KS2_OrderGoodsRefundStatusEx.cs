using System;
using System.Data;

namespace Kingshop.Entity
{
    public class KS2_OrderGoodsRefundStatusEx
    {
        public string ID { get; set; }
        public string MappingID { get; set; }

        public KS2_OrderGoodsRefundStatusEx(IDataReader dr)
        {
            ID = Convert.ToString(dr["ID"]);
            MappingID = Convert.ToString(dr["MappingID"]);
        }
    }
}
