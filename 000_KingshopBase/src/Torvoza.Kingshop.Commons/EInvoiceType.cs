namespace Torvoza.Kingshop.Commons
{
    public enum EInvoiceType
    {
        不开发票,
        个人,
        公司
    }
}
