/*
 * Holds the shapes of XiaoHongShu product-detail responses looked up by spuId. GoodDetailListModel
 * is one page of results, and each GoodDetailModel in it pairs one item with one SKU. The item
 * carries attributes and FAQs, and the SKU carries variants, delivery time and bundled items. None
 * of the lists or nested objects is initialised, so each stays null until set.
 */
using System.Collections.Generic;

namespace Kingshop.Api.XiaoHongShu
{
    //通过spuId获取外部商品详情
    public class GoodItemDetailModel
    {
        //商品名称
        public string name { get; set; }
        //商品英文名称
        public string ename { get; set; }
        //品牌ID
        public int? brandId { get; set; }
        //类目ID
        public string categoryId { get; set; }
        //类目属性
        public List<AttributesItem> attributes { get; set; }
        //运费模板ID
        public string shippingTemplateId { get; set; }
        //商品毛重	g
        public int? shippingGrossWeight { get; set; }
        //关联规格ID	列表
        public List<string> variantIds { get; set; }
        //商品图片	列表
        public List<string> images { get; set; }
        //商品视频链接
        public string videoUrl { get; set; }
        //自定义货号
        public string articleNo { get; set; }
        //商品详情	列表
        public List<string> imageDescriptions { get; set; }
        //带透明背景图
        public string transparentImage { get; set; }
        //商品描述	未知存储方式
        public string description { get; set; }
        //常见问题
        public List<Faq> faq { get; set; }
        //物流配送方式：1-海淘直邮；2-海淘保税；3-国内发货
        public int? deliveryMode { get; set; }
        //退货政策
        public int? freeReturn { get; set; }
        //小红书商品id
        public string id { get; set; }
        //创建时间
        public long createTime { get; set; }
        //修改时间
        public long updateTime { get; set; }
    }


    //通过spuId获取外部商品详情-商品明细
    public class GoodSkuDetailModel
    {
        //小红书goods_id
        public string itemId { get; set; }
        //大小规格
        public int ipq { get; set; }
        //商品价格
        public int originalPrice { get; set; }
        //现价格
        public int price { get; set; }
        //库存数量
        public int stock { get; set; }
        //物流模板id
        public string logisticsPlanId { get; set; }
        //商品编号
        public string whcode { get; set; }
        //商品价格类型 0 固定金额 1 后台动态汇率 默认0
        public int? priceType { get; set; }
        //商品条料码
        public string erpCode { get; set; }
        /// <summary>
        /// Not initialised, so callers iterating variants must handle null.
        /// </summary>
        public List<Variants> variants { get; set; }
        /// <summary>
        /// A nested object that stays null unless set; code reading its time or type must check for
        /// null first.
        /// </summary>
        public DeliveryTime deliveryTime { get; set; }
        public string specImage { get; set; }
        /// <summary>
        /// Kept as a string like every code field here, so leading zeros survive.
        /// </summary>
        public string barcode { get; set; }
        /// <summary>
        /// Kept apart from itemId, which the existing comment ties to the goods ID; code matching a
        /// SKU must pick the right one of the two.
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// Spelled scSkucode here but scSkuCode in UnionItemDetails; keep each spelling as it
        /// stands, since name-based JSON mapping matches on it.
        /// </summary>
        public string scSkucode { get; set; }
        public string logisticsName { get; set; }
        //此明细是否可售
        public bool buyable { get; set; }
        //商品搭售套装明细
        public List<UnionItemDetails> unionItemDetails { get; set; }
        /// <summary>
        /// Raw long stamps, like those in GoodItemDetailModel; this class does no conversion.
        /// </summary>
        public long createTime { get; set; }
        public long updateTime { get; set; }
        /// <summary>
        /// A SKU-level name, separate from the item name in GoodItemDetailModel.
        /// </summary>
        public string name { get; set; }

        //是否赠品
        public bool isGift { get; set; }
    }

    //通过spuId获取外部商品详情-属性
    public class AttributesItem
    {
        /// <summary>
        /// Each attribute keeps both IDs (propertyId, valueId) and display strings (name, value),
        /// all as strings.
        /// </summary>
        public string propertyId { get; set; }
        public string name { get; set; }
        public string value { get; set; }
        public string valueId { get; set; }
        //前端用来展示数组，全部有效的属性值的枚举
        public List<string> valueType { get; set; }
    }

    //通过spuId获取外部商品详情-规格
    public class Variants
    {
        /// <summary>
        /// Same shape as AttributesItem without valueType, but keyed by id rather than propertyId.
        /// </summary>
        public string id { get; set; }
        public string name { get; set; }
        public string value { get; set; }
        public string valueId { get; set; }
    }

    //通过spuId获取外部商品详情-规格-送达时间
    public class DeliveryTime
    {
        //预计送达时间
        public string time { get; set; }
        //送达时间是否精确：exact-精确，approximate-约等于
        public string type { get; set; }
    }

    //通过spuId获取外部商品详情-常见问题
    public class Faq
    {
        /// <summary>
        /// One question and answer pair; GoodItemDetailModel.faq holds a list of these.
        /// </summary>
        public string question { get; set; }
        public string answer { get; set; }
    }

    //通过spuId获取外部商品详情-SKU
    public class UnionItemDetails
    {
        //产品ID
        public string id { get; set; }
        //商品标题
        public string name { get; set; }
        //小红书商品统一服务编号 小红书内部相关子系统分配的内部编号，由数字和字母组成，全局唯一
        public string scSkuCode { get; set; }
        //商品条形码 国际[GTIN标准](https://baike.baidu.com/item/GTIN/4471219?fromtitle=GTIN&fromid=196287)的物流12位数或标准EAN由13位组成，Global Trade Item Number（全球贸易项目代码）
        public string barcode { get; set; }
        //搭售sku该数值无意义 数量如果有单位，单位可以是件、支、瓶、包、袋、盒、箱等
        public string ipq { get; set; }
        //商品ERP编码
        public string erpCode { get; set; }
    }

    //通过spuId获取外部商品详情-结构体
    public class GoodDetailModel
    {
        //商品详情
        public GoodItemDetailModel item { get; set; }
        //sku详情
        public GoodSkuDetailModel sku { get; set; }
    }

    //通过spuId获取外部商品详情-商品列表
    public class GoodDetailListModel
    {
        //每页数量
        public int pageSize { get; set; }
        //页码
        public int pageNO { get; set; }
        //数量
        public int total { get; set; }
        //返回商品列表
        public List<GoodDetailModel> data { get; set; }
    }
}
