using System;
using System.Collections.Generic;

namespace Kingshop.Api.Alibaba
{
    /// <summary>
    /// 1688订单数据类
    /// </summary>
    [Serializable()]
    public class OrderModel
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 订单明细
        /// </summary>
        public List<OrderEntryModel> OrderEntries { get; set; }

        #region 订单基本信息

        /// <summary>
        /// 订单的商品总价
        /// </summary>
        public decimal TotalAmount { get; set; }

        /// <summary>
        /// 运费
        /// </summary>
        public decimal ShippingFee { get; set; }

        /// <summary>
        ///  交易类型
        /// </summary>
        public string TradeType { get; set; }

        /// <summary>
        /// 买家支付宝账号
        /// </summary>
        public string BuyerAlipayId { get; set; }

        /// <summary>
        /// 买家支付宝账号唯一标识
        /// </summary>
        public string BuyerOpenUid { get; set; }

        /// <summary>
        /// 买家留言
        /// </summary>
        public string Remark { get; set; }

        /// <summary>
        /// 卖家支付宝账号
        /// </summary>
        public string SellerAlipayId { get; set; }

        /// <summary>
        /// 支付宝订单号
        /// </summary>
        public string AlipayTradeId { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }

        /// <summary>
        /// 最后修改时间
        /// </summary>
        public string ModifyTime { get; set; }

        /// <summary>
        /// 订单状态
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// 付款时间
        /// </summary>
        public string PayTime { get; set; }

        /// <summary>
        /// 买家会员名
        /// </summary>
        public string BuyerLoginId { get; set; }

        /// <summary>
        /// 买家会员唯一标识
        /// </summary>
        public string BuyerMemberId { get; set; }

        /// <summary>
        /// 买家会员
        /// </summary>
        public string Buyer { get; set; }

        /// <summary>
        /// 卖家备忘
        /// </summary>
        public string SellerMemo { get; set; }

        /// <summary>
        /// 卖家订单标签
        /// RED :普通红旗
        ///WHITE:普通白旗
        ///BLUE:普通蓝旗
        ///YELLOW:普通黄旗
        ///GREEN:普通绿旗
        ///PURPLE:普通紫旗
        ///ARGUS_RED :质量问题
        ///ARGUS_GREEN: 假货冲正
        ///ARGUS_WHITE:差评跟踪
        ///ARGUS_YELLOW: 无货缺码
        ///VERDIN_TRAIL: VIP优先跟进
        /// </summary>
        public string SellerRemarkIcon { get; set; }

        #endregion

        #region 收货人员信息

        /// <summary>
        /// 省份
        /// </summary>
        public string Province { get; set; }

        /// <summary>
        /// 市
        /// </summary>
        public string City { get; set; }

        /// <summary>
        /// 区/县
        /// </summary>
        public string Area { get; set; }

        /// <summary>
        /// 详细地址
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// 乡镇信息, 如果省市区未覆盖该字段显示
        /// </summary>
        public string Town { get; set; }

        /// <summary>
        /// 邮编
        /// </summary>
        public string Zip { get; set; }

        /// <summary>
        /// 手机
        /// </summary>
        public string Mobile { get; set; }

        /// <summary>
        /// 电话
        /// </summary>
        public string Phone { get; set; }

        /// <summary>
        /// 客户姓名
        /// </summary>
        public string ContactPerson { get; set; }
        /// <summary>
        /// 货运信息中的CAllID
        /// </summary>
        public string CAID { get; set; }
        #endregion


    }
}
