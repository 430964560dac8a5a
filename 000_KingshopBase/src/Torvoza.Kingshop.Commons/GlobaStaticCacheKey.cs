namespace Torvoza.Kingshop.Commons
{
    public static class GlobaStaticCacheKey
    {
        public const string SqlKS2_OrderGoodsRefundStatus = "SELECT MappingID, MappingData FROM KS2_OrderGoodsRefundStatus";
        public const string SqlKS2_OrderStatus = "SELECT ID, Status FROM KS2_OrderStatus";
    }
}
