using System;

namespace Kingshop.Api.Alibaba
{
    /// <summary>
    ///LogisticsCompanyModel 的摘要说明
    /// </summary>
    [Serializable()]
    public class LogisticsCompanyModel
    {

        /// <summary>
        /// 物流公司Id
        /// </summary>
        public long ID { get; set; }
        /// <summary>
        /// 物流公司名称
        /// </summary>
        public string CompanyName { get; set; }
        /// <summary>
        /// 物流公司编码
        /// </summary>
        public string CompanyNo { get; set; }
    }
}
