namespace Kingshop.Dal
{
    /// <summary>
    /// Plain data holder with public fields and no checks; nothing here keeps CreditBalance,
    /// CreditTotal, Credit and CreditShort consistent with each other.
    /// </summary>
    public class CreditInfo
    {
        #region Member Variables
        /// <summary>
        /// Customer identifier as a string; it can be null because no constructor sets it.
        /// </summary>
        public string Customer_ID;
        /// <summary>
        /// 会计客户ID
        /// </summary>
        public string AccountCustomer_ID;
        /// <summary>
        /// 客户当前待分拣的总金额
        /// </summary>
        public decimal CurrentReadySortingAmount;
        /// <summary>
        /// 客户待分拣的总金额
        /// </summary>
        public decimal ReadySortingAmount;
        /// <summary>
        /// 客户信用额度
        /// </summary>
        public decimal Credit;
        /// <summary>
        /// 客户欠款额度
        /// </summary>
        public decimal CreditShort;
        /// <summary>
        /// 最大可用余额
        /// </summary>
        public decimal CreditTotal;
        /// <summary>
        /// 客户剩余可用余额
        /// </summary>
        public decimal CreditBalance;
        #endregion
    }
}
