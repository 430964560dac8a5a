using System;

namespace Torvoza.Kingshop.Commons
{
    [AttributeUsage(AttributeTargets.Field)]
    public class CentralParameterAttribute : Attribute
    {
        public string PlatformCode { get; set; }
        public bool IsJoinCentral { get; set; }
        public bool IsOrder { get; set; }
        public bool IsGoods { get; set; }
        public bool IsStock { get; set; }
        public bool IsDelivery { get; set; }
        public bool IsRefund { get; set; }
        public bool IsRefundStatus { get; set; }
        public bool IsExchange { get; set; }
        public bool IsSendGoodsCancel { get; set; }
        public bool IsSafeLog { get; set; }
        public bool IsAuthorizationExpired { get; set; }
        public bool IsItemListing { get; set; }
        public string AutoReturnStatus { get; set; }
    }
}
