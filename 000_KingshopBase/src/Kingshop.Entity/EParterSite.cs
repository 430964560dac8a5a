namespace Kingshop.Entity
{
    public enum EParterSite
    {
        ZhongTai_Amazon = 38,
        ZhongTai_Jd = 39,
        WeiMeng = 46,
        ZhongTai_Wxxd = 66,
        ZhongtaiFenxiao = 36,
        DaYang = 67,
        JingDongCZ = 43,
        ZhongTai_LeShop = 40,
        ZhongTai_Dayang = 37
    }
}
