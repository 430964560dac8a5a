using System.Collections.Generic;

namespace Kingshop.Api.PinDuoDuo
{
    /// <summary>
    /// String-typed goods line of an order; all values are kept as strings.
    /// </summary>
    public class PinDuoDuoGoodsInfo
    {
        /// <summary>
        /// 商品ID
        /// </summary>
        public string goods_id { get; set; }

        /// <summary>
        /// 商品SKU ID
        /// </summary>
        public string sku_id { get; set; }
        /// <summary>
        /// 外部SKU ID
        /// </summary>
        public string outer_id { get; set; }
        /// <summary>
        /// 外部商品ID
        /// </summary>
        public string outer_goods_id { get; set; }
        /// <summary>
        /// 商品名称
        /// </summary>
        public string goods_name { get; set; }
        /// <summary>
        /// 商品价格(单位：分)
        /// </summary>
        public string goods_price { get; set; }

        /// <summary>
        /// SKU信息
        /// </summary>
        public string goods_spec { get; set; }

        /// <summary>
        /// 商品数量
        /// </summary>
        public string goods_count { get; set; }

        /// <summary>
        /// 商品图片链接
        /// </summary>
        public string goods_img { get; set; }

        /// <summary>
        /// 是否是赠品。true or false
        /// </summary>
        public string is_gift { get; set; }
    }

    /// <summary>
    /// Order shape with every field as a string, so numeric and time values need converting by the
    /// reader.
    /// </summary>
    public class PinDuoDuoOrderInfo
    {
        //售后状态(1、买家申请退款，待商家处理 2、退货待商家处理 3、卖家拒绝退款 4、退货退款待买家退货 5、退款中 6、退款成功 7、退款关闭 9、买家撤消退货 11、买家逾期未退货平台已自动退款 12、补寄物品待商家处理 13、申请售后等待处理 14、申请售后商家已发货 15、补寄物品待用户收货 16、待商家退款)
        public string after_sales_status { get; set; }
        //订单号
        public string order_sn { get; set; }

        //确认收货时间
        public string confirm_time { get; set; }
        //买家收货人
        public string receiver_name { get; set; }
        //下单时间
        public string created_time { get; set; }
        //国家
        public string country { get; set; }
        //省份
        public string province { get; set; }
        //市
        public string city { get; set; }
        //区
        public string town { get; set; }
        //买家确认收货地址的详细地址
        public string address { get; set; }
        //买家确认收货地址的手机号码
        public string receiver_phone { get; set; }
        //实际付款金额(含邮费-优惠金额)
        public string pay_amount { get; set; }

        //商品总价
        public string goods_amount { get; set; }

        //优惠金额
        public string discount_amount { get; set; }

        //邮费
        public string postage { get; set; }

        //系统生成的支付流水号
        public string pay_no { get; set; }

        //支付类型：1微信，2支付宝,3银联支付,4余额支付,5财富通
        public string pay_type { get; set; }

        //跨境清关，身份证号码
        public string id_card_num { get; set; }

        //跨境清关，收件人身份证名
        public string id_card_name { get; set; }

        //物流公司编码ID
        public string logistics_id { get; set; }

        //运单号
        public string tracking_number { get; set; }

        //发货时间
        public string shipping_time { get; set; }

        //订单状态
        public string order_status { get; set; }
        //订单是否为拼单抽奖的标识。0=非0元抽奖订单、1=0元抽奖订单
        public string is_lucky_flag { get; set; }

        //售后状态
        public string refund_status { get; set; }

        //订单信息最后一次更新时间
        public string updated_at { get; set; }
        /// <summary>
        /// 最晚发货时间
        /// </summary>
        public string last_ship_time { get; set; }
        public string remark { get; set; }
        public string receive_time { get; set; }
        public string country_id { get; set; }

        public string province_id { get; set; }

        public string city_id { get; set; }

        public string town_id { get; set; }


        /// <summary>
        /// These are the goods lines of the order.
        /// </summary>
        public List<PinDuoDuoGoodsInfo> PinDuoDuoGoodsInfo { get; set; }
        /// <summary>
        /// 平台优惠金额
        /// </summary>
        public string platform_discount { get; set; }
        /// <summary>
        /// 商家优惠金额
        /// </summary>
        public string seller_discount { get; set; }
        /// <summary>
        /// 免单金额
        /// </summary>
        public string capital_free_discount { get; set; }
        /// <summary>
        /// 一级类目
        /// </summary>
        public string cat_id_1 { get; set; }
        /// <summary>
        /// 二级类目
        /// </summary>
        public string cat_id_2 { get; set; }
        /// <summary>
        /// 三级类目
        /// </summary>
        public string cat_id_3 { get; set; }
        /// <summary>
        /// 四级类目
        /// </summary>
        public string cat_id_4 { get; set; }
        /// <summary>
        /// 缺货处理状态
        /// </summary>
        public string stock_out_handle_status { get; set; }
        /// <summary>
        /// 是否缺货（0-否,1-是）
        /// </summary>
        public string is_stock_out { get; set; }
        /// <summary>
        /// 内部交易id
        /// </summary>
        public string inner_transaction_id { get; set; }
        /// <summary>
        /// 买家备注
        /// </summary>
        public string buyer_memo { get; set; }
        /// <summary>
        /// 发票状态
        /// </summary>
        public string invoice_status { get; set; }
        /// <summary>
        /// 是否预售（0-否,1-是）
        /// </summary>
        public string is_pre_sale { get; set; }
        /// <summary>
        /// 预计开始发货时间
        /// </summary>
        public string pre_sale_time { get; set; }
        /// <summary>
        /// 风控状态（0-正常,1-拦截）
        /// </summary>
        public string risk_control_status { get; set; }
        /// <summary>
        /// 订单预约地址ID
        /// </summary>
        public string open_address_id { get; set; }
    }
}
