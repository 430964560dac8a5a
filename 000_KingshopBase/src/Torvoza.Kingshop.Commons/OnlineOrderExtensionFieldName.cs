namespace Torvoza.Kingshop.Commons
{
    public static class OnlineOrderExtensionFieldName
    {
        public const string Number = "Number";
        public const string TraceBatchRecordSendStatus = "TraceBatchRecordSendStatus";
    }
}
