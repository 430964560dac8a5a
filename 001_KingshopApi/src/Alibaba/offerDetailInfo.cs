using System;
using System.Collections.Generic;

namespace Kingshop.Api.Alibaba
{
    /// <summary>
    ///offerDetailInfo 的摘要说明
    /// </summary>
    [Serializable()]
    public class offerDetailInfo
    {

        /// <summary>
        /// 商品ID
        /// </summary>
        public long OfferId { get; set; }

        /// <summary>
        /// 是否私有数据
        /// </summary>
        public bool IsPrivate { get; set; }

        /// <summary>
        /// 私有数据
        /// </summary>
        public string PrivateProperties { get; set; }



        /// <summary>
        /// 商品详细地址
        /// </summary>
        public string DetailsUrl { get; set; }

        /// <summary>
        /// 商品类型
        /// trade：交易商品(default)
        /// cpc：竞价商品
        /// normal：普通商品
        /// task：任务类商品
        /// wanwang：旺旺商品
        /// shop：信用购商品
        /// </summary>
        public String Type { get; set; }

        /// <summary>
        /// 交易模式
        /// trade：交易商品
        /// cpc：竞价商品
        /// normal：普通商品
        /// wanwang：旺旺商品
        /// common:普通交易模式/同时支持线上支付，线下转账
        /// consign:寄售交易模式/同时支持线上支付，线下转账
        /// shop:信用购模式
        /// </summary>
        public String TradeType { get; set; }

        /// <summary>
        /// 商品目录id
        /// </summary>
        public String PostCategryId { get; set; }

        /// <summary>
        /// 商品发布状态
        /// published:商品已发布
        /// verifying:商品已提交，等待审核
        ///	auditFailed:商品被拒绝
        ///	expired:商品已下架
        ///	modifying:商品被修改，等待审核
        ///	unknown：未知状态
        /// </summary>
        public String OfferStatus { get; set; }

        /// <summary>
        /// 商品的用户信息
        /// </summary>
        public String MemberId { get; set; }

        /// <summary>
        /// 商品标题
        /// </summary>
        public String Subject { get; set; }

        /// <summary>
        /// 商品详细
        /// </summary>
        public String Details { get; set; }

        /// <summary>
        /// 质量等级
        /// 1：优质
        /// 2：良好
        /// </summary>
        public String QualityLevel { get; set; }

        /// <summary>
        /// 商品发布提交的特征属性信息
        /// </summary>
        public List<ProductFeatureInfo> ProductFeatureList { get; set; }

        /// <summary>
        /// 是否支持在线交易，非必选
        /// </summary>
        public bool IsOfferSupportOnlineTrade { get; set; }

        /// <summary>
        /// 交易方式
        /// 0：线下交易
        /// 1：在线交易
        /// </summary>
        public String TradingType { get; set; }

        /// <summary>
        /// 商品单位
        /// 商品交易的最小单位
        /// </summary>
        public String Unit { get; set; }

        /// <summary>
        /// 计价单位
        /// 商品批发价的单位，用于展示给买家
        /// </summary>
        public String PriceUnit { get; set; }

        /// <summary>
        /// 商品库存
        /// </summary>
        public int Amount { get; set; }

        /// <summary>
        /// 预订商品库存
        /// </summary>
        public int AmountOnSale { get; set; }

        /// <summary>
        /// 销售份数
        /// </summary>
        public int SaledCount { get; set; }

        /// <summary>
        /// 零售价
        /// </summary>
        public decimal RetailPrice { get; set; }

        /// <summary>
        /// 批发价
        /// </summary>
        public decimal UnitPrice { get; set; }

        /// <summary>
        /// 每单位重量，单位为克，必须为整数
        /// </summary>
        public int ProductUnitWeight { get; set; }

        /// <summary>
        /// 运费
        /// 1:买家承担运费
        /// 2:卖家承担运费
        /// </summary>
        public int FreightType { get; set; }

        /// <summary>
        /// 是否支持多条规格交易，默认为false;
        /// </summary>
        public bool IsSkuTradeSupported { get; set; }

        /// <summary>
        /// 规格数据
        /// </summary>
        public string SkuArray { get; set; }

        /// <summary>
        /// 创建时间 YYYYMMDDhhmmssSSS = 20120501130422763 表示2012年5月1日13点04分22秒763毫秒”
        /// </summary>
        public string GmtCreate { get; set; }

        /// <summary>
        /// 最后修改时间 YYYYMMDDhhmmssSSS = 20120501130422763 表示2012年5月1日13点04分22秒763毫秒”
        /// </summary>
        public string GmtModified { get; set; }

        /// <summary>
        /// 最近重发时间 YYYYMMDDhhmmssSSS = 20120501130422763 表示2012年5月1日13点04分22秒763毫秒”
        /// </summary>
        public string GmtLastRepost { get; set; }

        /// <summary>
        /// 上架时间 YYYYMMDDhhmmssSSS = 20120501130422763 表示2012年5月1日13点04分22秒763毫秒”
        /// </summary>
        public string GmtApproved { get; set; }

        /// <summary>
        /// 失效时间 YYYYMMDDhhmmssSSS = 20120501130422763 表示2012年5月1日13点04分22秒763毫秒”
        /// </summary>
        public string GmtExpire { get; set; }

    }
}
