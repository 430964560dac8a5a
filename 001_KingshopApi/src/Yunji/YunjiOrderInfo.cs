using System.Collections.Generic;

namespace Kingshop.Api.Yunji
{
    /// <summary>
    /// 销售平台订单
    /// </summary>
    public class YunjiOrderInfo
    {
        public YunjiOrderInfo() { }
        /// <summary>
        /// 店铺名称
        /// </summary>
        public string shop_name { get; set; }
        /// <summary>
        /// 销售单号
        /// </summary>
        public string order_id { get; set; }
        /// <summary>
        /// 收货人
        /// </summary>
        public string receiver_name { get; set; }
        /// <summary>
        /// 收货人省份
        /// </summary>
        public string receiver_province { get; set; }
        /// <summary>
        /// 收货人城市
        /// </summary>
        public string receiver_city { get; set; }
        /// <summary>
        /// 收货人区县
        /// </summary>
        public string receiver_area { get; set; }
        /// <summary>
        /// 收货人街道
        /// </summary>
        public string receiver_street { get; set; }
        /// <summary>
        /// 收货人地址
        /// </summary>
        public string receiver_address { get; set; }
        /// <summary>
        /// 收货人手机
        /// </summary>
        public string receiver_mobile { get; set; }
        /// <summary>
        /// 收货人手机明文
        /// </summary>
        public string receiver_mobileMingwen { get; set; }
        
        /// <summary>
        /// 订单总价
        /// </summary>
        public decimal total_price { get; set; }
        /// <summary>
        /// 商品总值
        /// </summary>
        public string item_price { get; set; }
        /// <summary>
        /// 支付金额
        /// </summary>
        public string pay_money { get; set;}
        /// <summary>
        /// 实收货款
        /// </summary>
        public string received_price { get; set;}
        /// <summary>
        /// 优惠金额
        /// </summary>
        public string coupon { get; set; }
        /// <summary>
        /// 云集优惠
        /// </summary>
        public string yunji_coupon { get; set; }
        /// <summary>
        /// 商家优惠
        /// </summary>
        public string shop_coupon { get; set;}
        /// <summary>
        /// 超省优惠
        /// </summary>
        public string merge_price { get; set; }
        /// <summary>
        /// 满减优惠
        /// </summary>
        public string meet_subtract { get; set; }
        /// <summary>
        /// 立减优惠
        /// </summary>
        public string subtract { get; set; }
        /// <summary>
        /// 云集豆
        /// </summary>
        public string yunji_currency { get; set; }
        /// <summary>
        /// 物流费用
        /// </summary>
        public decimal logistic_price { get; set; }
        /// <summary>
        /// 税费
        /// </summary>
        public string tax_price { get; set; }
        /// <summary>
        /// 校正金额
        /// </summary>
        public string correct_price { get; set; }
        /// <summary>
        /// 订单状态
        /// </summary>
        public string status { get; set; }
        /// <summary>
        /// 下单时间
        /// </summary>
        public string order_time { get; set; }
        /// <summary>
        /// 支付时间
        /// </summary>
        public string pay_time { get; set; }
        /// <summary>
        /// 订单创建时间
        /// </summary>
        public string create_time { get; set; }
        /// <summary>
        /// 订单修改时间
        /// </summary>
        public string modify_time { get; set; }
        /// <summary>
        /// 发货时间
        /// </summary>
        public string delivery_time { get; set; }
        /// <summary>
        /// 表示买家完成收货动作时间
        /// </summary>
        public string receipt_time { get; set; }
        /// <summary>
        /// 订单留言
        /// </summary>
        public string buyer_message { get; set; }
        /// <summary>
        /// 商品列表
        /// </summary>
        public List<YunjiGoodsInfo> goodsList { get; set; }
    }
}
