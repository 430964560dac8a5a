namespace Torvoza.Kingshop.Commons
{
    // [CentralParameter] marks the platforms served by the central hub (CommonExtend.Utils.CentralParameterList):
    // PlatformCode as the code sends it, and the jobs that the code runs for the platform through the hub classes.
    public enum EPlatform
    {
        // ApiFactory: "youzan" with OrderCentral/GoodsCentral/StockCentral/Central.Delivery/RefundCentral only in
        // YouzanYzOpenMode_53 "1" (else Exchange), so the factory's fallbacks stay off (IsJoinCentral false).
        [CentralParameter(PlatformCode = "youzan", IsJoinCentral = false, IsOrder = true, IsGoods = true, IsStock = true, IsDelivery = true, IsRefund = true, IsRefundStatus = true)]
        Youzan = 20,
        // ApiFactory: "weimeng", central classes for orders .. refund status, ExchangeCentral; RefundCentral WeiMeng branches.
        [CentralParameter(PlatformCode = "weimeng", IsJoinCentral = true, IsOrder = true, IsGoods = true, IsStock = true, IsDelivery = true, IsRefund = true, IsRefundStatus = true, IsExchange = true)]
        Weimeng = 46,
        // ApiFactory: "caodong", OrderCentral, Goods/StockMultiPointCentral, Central.Delivery, RefundCentral.
        [CentralParameter(PlatformCode = "caodong", IsJoinCentral = true, IsOrder = true, IsGoods = true, IsStock = true, IsDelivery = true, IsRefund = true, IsRefundStatus = true)]
        CaoDong = 47,
        // ApiFactory: "xiaodian", central classes for every job (ExchangeCentral, SendGoodsCancelCentral, SafeLogDouDian);
        // Central.DouDianExpressEBill; GetKS2CustomerForAutoReturnCentral lists 36.
        [CentralParameter(PlatformCode = "xiaodian", IsJoinCentral = true, IsOrder = true, IsGoods = true, IsStock = true, IsDelivery = true, IsRefund = true, IsRefundStatus = true, IsExchange = true, IsSendGoodsCancel = true, IsSafeLog = true)]
        XiaoDian = 36,
        // ApiFactory: "yike", OrderCentral, GoodsCentral, StockCentral, Central.Delivery, RefundCentral.
        [CentralParameter(PlatformCode = "yike", IsJoinCentral = true, IsOrder = true, IsGoods = true, IsStock = true, IsDelivery = true, IsRefund = true, IsRefundStatus = true)]
        YiKe = 42,
        Taobao = 1,
        Jingdong = 2,
        Yihaodian = 48,
        SuNing = 13,
        Alibaba = 49,
        Amazon = 51,
        Dangdang = 52,
        Yougou = 53,
        ShangPin = 54,
        JingDongDJ = 55,
        Yintai = 56,
        XHS = 23,
        Kaola = 24,
        Secoo = 25,
        Mogujie = 26,
        Vipoxo = 27,
        JM = 57,
        PinDuoDuo = 29,
        JuMei = 58,
        VIP = 17,
        AiKuCun = 30,
        BeiDian = 32,
        alixiaoshou = 31,
        Yunji = 33,
        VIPMarketPlace = 35,
        // ApiFactory: "jdcz"; only the refund status goes through the hub: RefundCentral.DownloadRefundStatus JingDongCZ branch.
        [CentralParameter(PlatformCode = "jdcz", IsJoinCentral = true, IsRefundStatus = true)]
        JDCZ = 43,
        WeixinVideoShop = 44,
        // ApiFactory.NewGoods: "tmallglobal", GoodsCentral.
        [CentralParameter(PlatformCode = "tmallglobal", IsJoinCentral = true, IsGoods = true)]
        TmallGlobal = 45,
        Am = 59,
        // 39 "kuaishou": Central.KuaiShouExpressEBill; the hub classes handle 39 for orders (OrderCentral),
        // stock against the downloaded online goods (StockCentral), delivery (Central.Delivery) and
        // refunds (RefundCentral, KS2_OnlineRefund, GetKS2CustomerForAutoReturnCentral); NewSafeLog: SafeLogKuaiShou.
        [CentralParameter(PlatformCode = "kuaishou", IsJoinCentral = true, IsOrder = true, IsGoods = true, IsStock = true, IsDelivery = true, IsRefund = true, IsRefundStatus = true, IsSafeLog = true)]
        KuaiShou = 39,
        拼多多 = PinDuoDuo,
        JingDong = Jingdong,
        JITX = VIP,
        WEI_XIN_MALL = 12,
        苏宁易购 = SuNing,
        淘宝 = Taobao,
        洋淘 = alixiaoshou,
        DouYin = XiaoDian,
        JingDongShop = Jingdong,
        JingDongLBP = 61,
        微选 = JM,
        jingDongCZ = JDCZ,
        YouZan = Youzan,
        TaoBao = Taobao,
        JD = Jingdong
    }
}
