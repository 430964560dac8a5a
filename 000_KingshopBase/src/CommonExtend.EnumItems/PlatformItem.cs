namespace CommonExtend.EnumItems
{
    public enum PlatformItem
    {
        爱库存 = 30,
        淘宝 = 1,
        京东 = 2,
        小红书 = 23,
        唯品会 = 35,
        贤多 = 36,
        有赞 = 20,
        小店 = 39,
        腾讯云商城 = 37
    }
}
