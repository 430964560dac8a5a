namespace Kingshop.IApi
{
    public interface ISafeLog
    {
        void UploadSafeLog(int platformID);
    }
}
