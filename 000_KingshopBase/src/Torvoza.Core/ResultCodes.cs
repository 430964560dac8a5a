namespace Torvoza.Core
{
    public enum ResultCodes
    {
        Success = 1,
        StatusMatchCheckError = -2,
        WholeOrderDeliveryNotSupport = -500,
        Error = -1,
        Requireaccesscontrol = 4
    }
}
