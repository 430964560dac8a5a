namespace Kingshop.Api.XiaoHongShu
{
    public static class OperationType
    {
        public const int AGREE_DIRECT_REFUND = 0;
    }
}
