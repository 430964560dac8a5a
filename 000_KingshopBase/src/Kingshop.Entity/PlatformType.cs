namespace Kingshop.Entity
{
    public enum PlatformType
    {
        XiaoDian = 36,
        Youzan = 20,
        WeiMeng = 46,
        Kuaishou = 39,
        Newegg = 62,
        Dw = 63,
        DunHuang = 64,
        Weixin = 65,
        PinDuoDuo = 29,
        VIPMarketplace = 35,
        TaoBao = 1,
        DouDian = XiaoDian,
        YouZanRetail = Youzan,
        KuaiShou = Kuaishou,
        YunMall = 37,
        XiaoHongShu = 23,
        AiKuCun = 30
    }
}
