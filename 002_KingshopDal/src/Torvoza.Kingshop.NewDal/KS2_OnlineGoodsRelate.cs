namespace Torvoza.Kingshop.NewDal
{
    public class KS2_OnlineGoodsRelate
    {
    }
}
