using System;

namespace Kingshop.Api.Alibaba
{
    /// <summary>
    ///LogisticsOrderModel 的摘要说明
    /// </summary>
    [Serializable()]
    public class LogisticsOrderModel
    {


        /// <summary>
        /// 物流订单类型
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// 物流订单Id
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// 物流订单状态
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// 物流订单创建时间
        /// 取值范围：yyyymmddhh24miss
        /// </summary>
        public string GmtCreate { get; set; }
        /// <summary>
        /// 物流订单最后修改时间
        /// </summary>
        public string GmtModified { get; set; }
        /// <summary>
        /// 物流对应的订单Id
        /// </summary>
        public long OrderID { get; set; }

        /// <summary>
        /// 运费
        /// </summary>
        public long Carriage { get; set; }

        /// <summary>
        ///邮编
        /// </summary>
        public string ToPost { get; set; }

        /// <summary>
        ///地址
        /// </summary>
        public string ToArea { get; set; }
        /// <summary>
        /// 物流公司Id
        /// </summary>
        public long LogisticsCompanyId { get; set; }
        /// <summary>
        /// 物流订单号
        /// </summary>
        public long LogisticsOrderNo { get; set; }
        /// <summary>
        ///物流订单来源省份
        /// </summary>
        public string FromProvince { get; set; }
        /// <summary>
        ///物流订单来源城市
        /// </summary>
        public string FromCity { get; set; }
        /// <summary>
        ///物流订单来源地区/县
        /// </summary>
        public string FromArea { get; set; }
        /// <summary>
        /// 物流订单来源地址
        /// </summary>
        public string FromAddress { get; set; }
        /// <summary>
        ///物流订单来源电话
        /// </summary>
        public string FromPhone { get; set; }
        /// <summary>
        /// 物流订单来源手机
        /// </summary>
        public string FromMobile { get; set; }
        /// <summary>
        /// 物流订单来源邮编
        /// </summary>
        public string FromPost { get; set; }
        /// <summary>
        /// 物流订单目的地省份
        /// </summary>
        public string ToProvince { get; set; }
        /// <summary>
        /// 物流订单目的地联系人
        /// </summary>
        public string ToContact { get; set; }
        /// <summary>
        /// 物流运单号
        /// </summary>
        public string LogisticsBillNo { get; set; }
        /// <summary>
        /// 发货时间（取值范围：yyyymmddhh24miss）
        /// </summary>
        public string GmtSend { get; set; }
        /// <summary>
        /// 物流企业信息
        /// </summary>
        public LogisticsCompanyModel LogisticsCompany { get; set; }
    }
}
