namespace Torvoza.Kingshop.Commons
{
    public enum KSPlatform
    {
        蜜芽 = 68,
        苏州唯品 = 69
    }
}
