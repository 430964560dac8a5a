namespace Kingshop.Entity
{
    public enum UploadStatus
    {
        NotExist = 2,
        NotAvailable = 4,
        Fail = 3,
        Success = 1
    }
}
