namespace Kingshop.Entity
{
    public class DeliveryInfo
    {
        public string RetailOrderID { get; set; }
        public string SplitRetailOrderID { get; set; }
        public string EOrderID { get; set; }
        public string PlatformID { get; set; }
        public string PaymentTypeID { get; set; }
        public string CodPaymentAmount { get; set; }
        public int OrderType { get; set; }
        public int DeliveryMode { get; set; }
        public bool IsFx { get; set; }
        public string LogisticsID { get; set; }
        public string LogisticsName { get; set; }
        public string ExpressNo { get; set; }
        public string Package { get; set; }
        public string Weight { get; set; }
        public string SendPerson { get; set; }
        public string SendAddress { get; set; }
        public string SendPhone { get; set; }
        public string SendMobile { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverAddress { get; set; }
        public string ReceiverPhone { get; set; }
        public string ReceiverMobile { get; set; }
    }
}
