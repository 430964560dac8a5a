using System;
using System.Data;
using CommonExtend;

namespace Kingshop.Entity
{
    public class KSCustomerEx
    {
        public string KSCustomer_ID { get; set; }
        public int PlatformID { get; set; }
        public string PlatformCode { get; set; }
        public string SellerNo { get; set; }
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        public string SessionKey { get; set; }
        public DateTime? SessionKeyOverdue { get; set; }
        public string RealUserId { get; set; }
        public string MarketID { get; set; }
        public string LogisticsID { get; set; }
        public string Warehouse_No { get; set; }
        public string DelCustomer_ID { get; set; }
        public string DeliveryType { get; set; }
        public int EExpressType { get; set; }
        public bool IsFenXiao { get; set; }
        public bool MatchByGoodsNo { get; set; }
        public bool IsCentral { get; private set; }

        public KSCustomerEx()
        {
        }

        // Reads the columns KS2_Customer selects; a column the query left out keeps its default.
        // A shop is central when its row carries a platform code.
        public KSCustomerEx(IDataReader rd)
        {
            for (int i = 0; i < rd.FieldCount; i++)
            {
                object v = rd.IsDBNull(i) ? null : rd.GetValue(i);
                string s = v == null ? null : Convert.ToString(v);
                switch (rd.GetName(i))
                {
                    case "KSCustomer_ID": KSCustomer_ID = s; break;
                    case "PlatformID": PlatformID = ConvertService.ConvertToInt(v); break;
                    case "PlatformCode": PlatformCode = s; break;
                    case "SellerNo": SellerNo = s; break;
                    case "AppKey": AppKey = s; break;
                    case "AppSecret": AppSecret = s; break;
                    case "SessionKey": SessionKey = s; break;
                    case "SessionKeyOverdue": SessionKeyOverdue = ConvertService.ConvertToDateTime(v); break;
                    case "RealUserId": RealUserId = s; break;
                    case "MarketID": MarketID = s; break;
                    case "LogisticsID": LogisticsID = s; break;
                    case "Warehouse_No": Warehouse_No = s; break;
                    case "DelCustomer_ID": DelCustomer_ID = s; break;
                    case "DeliveryType": DeliveryType = s; break;
                    case "EExpressType": EExpressType = ConvertService.ConvertToInt(v); break;
                    case "IsFenXiao": IsFenXiao = ConvertService.ConvertToBool(v); break;
                    case "MatchByGoodsNo": MatchByGoodsNo = ConvertService.ConvertToBool(v); break;
                }
            }
            IsCentral = !string.IsNullOrEmpty(PlatformCode);
        }
    }
}
