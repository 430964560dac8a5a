namespace Kingshop.Entity
{
    public enum InvoiceTypeEx
    {
        None
    }
}
