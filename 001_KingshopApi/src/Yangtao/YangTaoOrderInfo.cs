/*
 * Order header with ids, platform and ERP codes, consignee, phone and address, status texts, paid
 * and created times, and its lines in DetailInfo.
 */
namespace Kingshop.Api.Yangtao
{
    using System;
    using System.Collections.Generic;


    public class YangTaoOrderInfo
    {
        public long id { get; set; }

        public string platformCode { get; set; }

        public string platformName { get; set; }

        public string erpCode { get; set; }

        public string logisticsAddress { get; set; }

        public string logisticsConsignee { get; set; }
        /// <summary>
        /// logisticsAddressJson holds the address split into parts, while logisticsAddress keeps
        /// the text form; nothing here keeps the two in step.
        /// </summary>
        public YangtaoAddressInfo logisticsAddressJson { get; set; }
        public string logisticsInfoAry { get; set; }
        public string logisticsPhone { get; set; }

        public string logisticsStatus { get; set; }

        public string lackStatus { get; set; }

        public string returnStatus { get; set; }

        /// <summary>
        /// paidTime and platformCreate are non-nullable, so they stay DateTime.MinValue when never
        /// assigned.
        /// </summary>
        public DateTime paidTime { get; set; }

        public DateTime platformCreate { get; set; }

        public List<YangTaoItemDetailInfo> DetailInfo { get; set; }
    }
}
