namespace Torvoza.Kingshop.Commons
{
    public enum ECommentsType
    {
        京东 = 1,
        普通备注
    }
}
