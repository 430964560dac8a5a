/*
 * Describes the body for pushing shipment trace records in a batch: each record has an order, a
 * status and a time, plus operator details, a warehouse and the shipped sub-orders with their
 * per-SKU breakdown.
 */
using System.Collections.Generic;

namespace Kingshop.Api.Central
{
    public class XiaoDianTraceBatchRecordRequest
    {
        /// <summary>
        /// One request can carry trace records for several orders.
        /// </summary>
        public List<XiaoDianTraceBatchRecord> trace_list { get; set; }
    }

    public class XiaoDianTraceBatchRecord
    {
        public string order_id { get; set; }
        public XiaoDianTraceRecordStatus status { get; set; }
        /// <summary>
        /// Sent as a plain string, so the caller must format the time the way the service expects.
        /// </summary>
        public string record_time { get; set; }
        public XiaoDianTraceBatchRecordExtInfo ext_info { get; set; }
        public string warehouse_code { get; set; }
        /// <summary>
        /// Lists the sub-orders shipped under this order record, each with a count.
        /// </summary>
        public List<XiaoDianTraceBatchRecordProduct> product_list { get; set; }
    }

    public class XiaoDianTraceBatchRecordExtInfo
    {
        public string out_operator { get; set; }
        public string out_wms_app { get; set; }
        public string out_customer_id { get; set; }
        public string remark { get; set; }
    }

    public class XiaoDianTraceBatchRecordProduct
    {
        /// <summary>
        /// 小店子订单编号
        /// </summary>
        public string sku_order_id { get; set; }
        /// <summary>
        /// sku_order对应发货商品数量
        /// </summary>
        public long count { get; set; }
        /// <summary>
        /// Breaks a sub-order's shipped count down by SKU for split or combined goods. The
        /// sub-product counts describe the same shipment as the count above.
        /// </summary>
        public List<XiaoDianTraceBatchRecordSubProduct> sub_product_info_list { get; set; }
    }

    public class XiaoDianTraceBatchRecordSubProduct
    {
        /// <summary>
        /// sku编码（小店后台商品编辑页查看）
        /// </summary>
        public string sku_id { get; set; }
        /// <summary>
        /// 拆分（组合）区分，一般为sku编码
        /// </summary>
        public string product_id { get; set; }
        /// <summary>
        /// 该sku发货商品数量
        /// </summary>
        public long count { get; set; }
    }
}
