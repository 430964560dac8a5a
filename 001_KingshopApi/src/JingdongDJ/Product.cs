using System;
using System.Collections.Generic;

namespace Kingshop.Api.JingdongDJ
{
    /// <summary>
    /// One discount on one SKU. MapAsOrder fills only promotionType and skuDiscountMoney, the
    /// latter already divided from cents, so 350 becomes 3.5. The other fields stay null.
    /// </summary>
    [Serializable]
    public class Discountlist
    {
     
        /// <summary>
        /// 优惠类型
        /// </summary>
        public string promotionType { get; set; }

        /// <summary>
        /// 优惠明细类型
        /// </summary>
        public string promotionDetailType { get; set; }

        /// <summary>
        /// 优惠的金额
        /// </summary>
        public string skuDiscountMoney { get; set; }

        /// <summary>
        /// 支付分摊到该SKU的比例
        /// </summary>
        public string saleRadio { get; set; }

        /// <summary>
        /// 优惠券编码
        /// </summary>
        public string promotionCode { get; set; }
 
    }

    /// <summary>
    /// Per-SKU split of a discount. The ratios and amounts are strings, and the discount entries
    /// are held in OrderProduct as Discountlist items.
    /// </summary>
    [Serializable]
    public class OassBussinessSkus
    {       
        /// <summary>
        /// 优惠价
        /// </summary>
        public string promotionPrice { get; set; }

        /// <summary>
        /// 成本分摊到该SKU的比例
        /// </summary>
        public string costRadio { get; set; }

        /// <summary>
        /// 支付分摊到该SKU的比例
        /// </summary>
        public string saleRadio { get; set; }

        /// <summary>
        /// 分摊到该SKU的京东承担部分费用
        /// </summary>
        public string skuJdMoney { get; set; }

        /// <summary>
        /// 销售分摊到该SKU的比例
        /// </summary>
        public string jdSaleRedio { get; set; }
        /// <summary>
        /// 优惠明细
        /// </summary>
        public List<Discountlist> OrderProduct { get; set; }
    }

    /// <summary>
    /// MapAsOrder sets only orderId and skuId here. It adds each row together with a Discountlist
    /// entry, so OrderDiscount[i] and DiscountList[i] describe the same discount.
    /// </summary>
    [Serializable]
    public class OrderDiscount
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public string orderId { get; set; }

        /// <summary>
        /// skuid
        /// </summary>
        public string skuId { get; set; }
        /// <summary>
        /// 关联skuId
        /// </summary>
        public string skuIds { get; set; }
     
        /// <summary>
        /// DISCOUNT("单品优惠"), ORDER("订单优惠"), FREIGHT("运费优惠"), INSURE("保险优惠"), LITTLE_SKU_ADD_ON("凑单优惠"), COMPOSITION("附属关系"), SKU_PRICE("修改sku单价");
        /// </summary>
        public string discountType { get; set; }

        /// <summary>
        /// 营销标识 （adr100700）
        /// </summary>
        public string discountDetailType { get; set; }

        /// <summary>
        /// 优惠券编码
        /// </summary>
        public string discountCode { get; set; }

        /// <summary>
        /// 赠品的价格
        /// </summary>
        public string discountPrice { get; set; }
       

    }


}
