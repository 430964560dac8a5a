using System.Collections.Generic;

namespace Kingshop.Api.XiaoHongShu
{
    //查询换货单返回值

    //售后单信息结构体
    public class AfterSaleDetailModel
    {
        /// <summary>
        /// 售后子单ID
        /// </summary>
        public string returnsId { get; set; }
        /// <summary>
        /// 售后单类型（2-换货，4-退货）
        /// </summary>
        public int returnType { get; set; }
        /// <summary>
        /// 售后原因id
        /// </summary>
        public int reasonId { get; set; }
        /// <summary>
        /// 售后原因
        /// </summary>
        public string reason { get; set; }
        /// <summary>
        /// 售后单状态（-1-已关闭，2-已创建，3-协商中，4-退货物流待填写，5-待商家确认收货，6-待退款，7-待补偿，9-退款中，10-买家已撤销，11-待买家确认商品）
        /// </summary>
        public int status { get; set; }
        /// <summary>
        /// 售后二级状态（默认为0，当退货物流待填写时，1-买家物流单号上传中，2-用户快递信息被拦截中）
        /// </summary>
        public int subStatus { get; set; }
        /// <summary>
        /// 收货异常类型（仅当售后单状态为待退款时，退货入库会指定，0-正常，1-空包，2-少件，3-包裹破损，4-多件，5-货不对版，6-包裹重量与系统不符）
        /// </summary>
        public int receiveAbnormalType { get; set; }
        /// <summary>
        /// 关联的订单ID，用此ID请求订单详情接口可以获取此订单详情
        /// </summary>
        public string orderId { get; set; }
        /// <summary>
        /// 换货单ID
        /// </summary>
        public string exchangeOrderId { get; set; }
        /// <summary>
        /// 售后购买用户ID，用此ID请求用户信息接口可以获取此用户详情
        /// </summary>
        public string userId { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public long createdAt { get; set; }
        /// <summary>
        /// 退货快递单号，退货时返回
        /// </summary>
        public string returnExpressNo { get; set; }
        /// <summary>
        /// 退货快递公司
        /// </summary>
        public string returnExpressCompany { get; set; }
        /// <summary>
        /// 退货物流信息
        /// </summary>
        public string returnAddress { get; set; }
        /// <summary>
        /// 是否需要客户退货: 0 无需退货， 1 需要退货
        /// </summary>
        public int shipNeeded { get; set; }
        /// <summary>
        /// 售后退款是否成功: true 成功, false 失败
        /// </summary>
        public bool refunded { get; set; }
        /// <summary>
        /// 退款状态：0 未发起退款， 1 退款中，2 退款成功， 3 退款失败，4 退款关闭
        /// </summary>
        public int refundStatus { get; set; }
        /// <summary>
        /// 自动/快速退款/快速退款退货 时，确认售后单自动完成时间
        /// </summary>
        public long autoReceiveDeadline { get; set; }
        /// <summary>
        /// 是否买家申请了快速退款/快速退款退货,true 是; false 不是
        /// </summary>
        public bool useFastRefund { get; set; }
        /// <summary>
        /// 凭证图片
        /// </summary>
        public List<string> proofPhotos { get; set; }
        /// <summary>
        /// 申请售后描述
        /// </summary>
        public string desc { get; set; }
        /// <summary>
        /// 买家备注
        /// </summary>
        public string note { get; set; }
        /// <summary>
        /// 退货入库时间（退货入库指商家已从买家方获取商品）
        /// </summary>
        public long refundTime { get; set; }
        /// <summary>
        /// 快递填写时间
        /// </summary>
        public long fillExpressTime { get; set; }
        /// <summary>
        /// 快递签收时间
        /// </summary>
        public long expressSignTime { get; set; }
        /// <summary>
        /// Bought SKUs in this after-sale record.
        /// </summary>
        public List<AfterSaleGoodsDetailModel> skus { get; set; }
        /// <summary>
        /// 退款付款金额
        /// </summary>
        public decimal refundFee { get; set; }
        /// <summary>
        /// 退回运费状态（true-已退回运费，false-未退回运费）
        /// </summary>
        public bool returnExpressRefundable { get; set; }
        /// <summary>
        /// 退货运费退款是否成功: true 成功, false 失败
        /// </summary>
        public bool returnExpressRefunded { get; set; }
        /// <summary>
        /// 预计被退款金额，当退款已经发起时是实际退款金额（不包含运费）
        /// </summary>
        public decimal expectRefundFee { get; set; }
        /// <summary>
        /// 最后一次更新时间，同步订单时可以根据此时间判断是否有更新
        /// </summary>
        public long updatedAt { get; set; }
        /// <summary>
        /// 退货寄往的物流公司code（物流单号不为空且不是无需退货时有效）
        /// </summary>
        public string returnExpressCompanyCode { get; set; }
    }

    public class AfterSaleGoodsDetailModel
    {
        /// <summary>
        /// 商品ID
        /// </summary>
        public string skuId { get; set; }
        /// <summary>
        /// 商品名称
        /// </summary>
        public string skuName { get; set; }
        /// <summary>
        /// 商品图片
        /// </summary>
        public string image { get; set; }
        /// <summary>
        /// 商品单价
        /// </summary>
        public decimal price { get; set; }
        /// <summary>
        /// 原始购买数量（订单数量）
        /// </summary>
        public int boughtCount { get; set; }
        /// <summary>
        /// 申请售后数量
        /// </summary>
        public int appliedCount { get; set; }
        /// <summary>
        /// 退货数量（退货是指退回给商家）
        /// </summary>
        public int returnedCount { get; set; }
        /// <summary>
        /// 退款数量
        /// </summary>
        public int refundedCount { get; set; }
        /// <summary>
        /// 退货单价（退回给商家价格）
        /// </summary>
        public decimal returnPrice { get; set; }
        /// <summary>
        /// 换货后商品ID，仅换货单会返回
        /// </summary>
        public string exchangeSkuId { get; set; }
        /// <summary>
        /// 换货后商品名称，仅换货单会返回
        /// </summary>
        public string exchangeSkuName { get; set; }
        /// <summary>
        /// 换货后商品图片，仅换货单会返回
        /// </summary>
        public string exchangeSkuImage { get; set; }
        /// <summary>
        /// 原始购买商品统一sku编号
        /// </summary>
        public string scSkucode { get; set; }
        /// <summary>
        /// 原始购买商品条形码
        /// </summary>
        public string barcode { get; set; }
        /// <summary>
        /// 换货后商品统一code（换货时返回）
        /// </summary>
        public string exchangeSkucode { get; set; }
        /// <summary>
        /// 换货后商品条形码（换货时返回）
        /// </summary>
        public string exchangeBarcode { get; set; }
    }

    public class AfterSaleInfoResponseModel
    {
        /// <summary>
        /// Detail response; the logistics block can be missing, and callers use null-conditional
        /// access on it.
        /// </summary>
        public AfterSaleInfoModel afterSaleInfo { get; set; }
        public LogisticsInfoModel logisticsInfo { get; set; }
        public List<NegotiateRecordsModel> negotiateRecords { get; set; }
    }

    public class AfterSaleInfoModel
    {
        //售后ID
        public string returnsId { get; set; }
        //售后类型，2：换货，4：退货，5：退款
        public int returnType { get; set; }
        //申请原因编码
        public int reasonId { get; set; }
        //申请原因文案
        public string reasonNameZh { get; set; }
        //退货状态：
        //2:已创建，4：退货物流待填写 ，6：待退款，9：退款中，3：协商中，5:待商家确认收货，7:待商家补偿，-1：已关闭，10:买家已撤销
        public int status { get; set; }
        //用户ID
        public string userId { get; set; }
        //订单ID
        public string orderId { get; set; }
        //申请时间
        public long applyTime { get; set; }
        //售后单更新时间
        public long updatedAt { get; set; }
        //按钮操作过期时间（售后有两个过期时间，不同操作的过期时间不同，售后前台/后台操作时，应以对应操作的过期时间为准；旧接口的expireTime直接返回商家操作的过期时间）
        //1、退货物流待填写：买家在此时间前未填写物流单号，商家可操作自动退款；
        //2、退款中：商家操作自动退款后，若反审核失败，在此时间前未重试退款，允许买家操作重试退款；
        //3、协商中：用户若仍接受商家方案可操作「同意方案」，若接受商家补偿方案，允许商家自动退款；
        //4、待商家确认收货：买家填写物流至此时间前未操作商家未收到货，系统商家自动退款；
        //5、待商家补偿：商家在此时间前未拒绝理赔则用户可操作申请平台客服介入；
        //6、待退款：商家在此时间前未操作自动退款则系统自动关闭售后；
        //7、待买家确认商品：商家在此时间前未操作同意发起换货，系统自动完成售后。
        public long expireTime { get; set; }
        //退货入库地址
        public ReturnAddressModel returnAddress { get; set; }
        //凭证图片
        public List<string> proofPhotos { get; set; }
        //申请售后描述
        public string desc { get; set; }
        //用户是否选择买运费险：true是，false 否
        public bool supportCarriageInsurance { get; set; }
        //退货地址id
        public string openAddressId { get; set; }
        //申请售后sku列表
        public List<AfterSaleSKUModel> skus { get; set; }
        //换货后skuinfo（当出现：修改换货后办法、pda仅更新数量、pda仅更新编码时args中的type才是3）
        public List<AfterSaleSKUModel> exchangeSKUs { get; set; }
        //关闭原因
        public string closeReasonZh { get; set; }
        //售后标签,0：非秒退，1：秒退，2：拦返重发， 默认0
        public int returnsTag { get; set; }
        //买家申请的退款金额 单位：yuan
        public decimal appliedShipFeeAmountYuan { get; set; }
        //买家申请的运费退款金额，单位：yuan
        public decimal appliedSkusAmountYuan { get; set; }
        //预估能退的最大退款金额，单位：yuan
        public decimal expectedRefundAmountYuan { get; set; }
        //实际退款金额， 单位：yuan
        public decimal refundAmountYuan { get; set; }
        //退款状态,0:未发起退款,1:退款中,2:退款成功,3:退款失败,4:退款关闭
        public int refundStatus { get; set; }
        //退货时商家确认的商品状态，1-全新，2-二手，3-现场全新，当退货未入库时，该字段值为0
        public int cargoStatus { get; set; }
    }

    public class LogisticsInfoModel
    {
        //买家物流信息
        public ReturnLogisticsInfoModel afterSale { get; set; }
        //换货物流信息
        public ExchangeLogisticsInfoModel exchange { get; set; }
        //订单物流信息
        public OrderLogisticsInfoModel order { get; set; }
    }

    public class ReturnLogisticsInfoModel
    {
        //物流单号
        public string expressNo { get; set; }
        //物流公司编码
        public string expressCompanyCode { get; set; }
        //物流公司名称
        public string expressCompanyName { get; set; }
        //物流单填写时间
        public long fillExpressNoTime { get; set; }
        //物流单签收时间
        public long expressSignTime { get; set; }
    }

    public class ExchangeLogisticsInfoModel
    {
        //物流单号
        public string expressNo { get; set; }
        //物流公司编码
        public string expressCompanyCode { get; set; }
        //物流公司名称
        public string expressCompanyName { get; set; }
        //物流单填写时间
        public long fillExpressNoTime { get; set; }
    }

    public class OrderLogisticsInfoModel
    {
        //物流单号
        public string expressNo { get; set; }
        //物流公司编码
        public string expressCompanyCode { get; set; }
        //物流公司名称
        public string expressCompanyName { get; set; }
    }

    //协商记录节点
    public class NegotiateRecordsModel
    {
        //事件标题
        public string title { get; set; }
        //操作者角色名称
        public string operatorRoleName { get; set; }
        //操作者角色：1: 买家 2:商家 3: 客服
        public int operatorRole { get; set; }
        //协商记录属性列表，默认返回最后一条协商属性描述
        public List<NegotiateNodeAttributeModel> attributes { get; set; }
        //协商时间
        public string time { get; set; }
    }

    public class NegotiateNodeAttributeModel
    {

        //协商属性类型： 1: desc 文本说明
        public int type { get; set; }
        //属性标题
        public string key { get; set; }
        //属性说明
        public string desc { get; set; }
        //图片凭证
        public List<string> photos { get; set; }
    }


    //地址
    public class ReturnAddressModel
    {
        public string province { get; set; } //省
        public string city { get; set; } //市
        public string county { get; set; } //区
        public string town { get; set; } //街道
        public string street { get; set; } //详细街道
        public string phone { get; set; } //手机号码
        public string name { get; set; } //收件人
        public string fullAddress { get; set; } //完整地址
    }

    //售后sku
    public class AfterSaleSKUModel
    {
        /// <summary>
        /// 商品id
        /// </summary>
        public string skuId { get; set; }
        /// <summary>
        /// 商品名称
        /// </summary>
        public string skuName { get; set; }
        /// <summary>
        /// 商品图片
        /// </summary>
        public string image { get; set; }
        /// <summary>
        /// 商品单价
        /// </summary>
        public double price { get; set; }
        /// <summary>
        /// 商品数量
        /// </summary>
        public int boughtCount { get; set; }
        /// <summary>
        /// 申请数量
        /// </summary>
        public int appliedCount { get; set; }
        /// <summary>
        /// 申请退款金额，单位：yuan
        /// </summary>
        public double appliedTotalAmountYuan { get; set; }
        /// <summary>
        /// 品牌sku编码，由小红书分配，在小红书维一且固定
        /// </summary>
        public string scskucode { get; set; }
        /// <summary>
        /// 商品条形码
        /// </summary>
        public string barcode { get; set; }
        /// <summary>
        ///商品编码
        /// </summary>
        public string skuERPCode { get; set; }
        /// <summary>
        ///商品属性集合
        /// </summary>
        public List<SKUVariantModel> variants { get; set; }
    }

    public class SKUVariantModel
    {
        /// <summary>
        /// 商品属性名称
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 商品属性值
        /// </summary>
        public string value { get; set; }
    }

    public class AfterSaleModel
    {
        /// <summary>
        /// 售后子单ID
        /// </summary>
        public string returnsId { get; set; }
        /// <summary>
        ///售后单类型（2-换货，4-退货）
        /// </summary>
        public int returnType { get; set; }
        /// <summary>
        /// 售后原因id
        /// </summary>
        public int reasonId { get; set; }
        /// <summary>
        /// 售后原因
        /// </summary>
        public string reason { get; set; }
        /// <summary>
        ///售后单状态（-1-已关闭，2-已创建，3-协商中，4-退货物流待填写，5-待商家确认收货，6-待退款，7-待补偿，9-退款中，10-买家已撤销，11-待买家确认商品）
        /// </summary>
        public int status { get; set; }
        /// <summary>
        /// 售后二级状态（默认为0，当退货物流待填写时，1-买家物流单号上传中，2-用户快递信息被拦截中）
        /// </summary>
        public int subStatus { get; set; }
        /// <summary>
        /// 收货异常类型（仅当售后单状态为待退款时，退货入库会指定，0-正常，1-空包，2-少件，3-包裹破损，4-多件，5-货不对版，6-包裹重量与系统不符）
        /// </summary>
        public int receiveAbnormalType { get; set; }
        /// <summary>
        /// 关联的订单ID，用此ID请求订单详情接口可以获取此订单详情
        /// </summary>
        public string orderId { get; set; }
        /// <summary>
        ///换货单ID
        /// </summary>
        public string exchangeOrderId { get; set; }
        /// <summary>
        /// 售后购买用户ID，用此ID请求用户信息接口可以获取此用户详情
        /// </summary>
        public string userId { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public long createdTime { get; set; }
        /// <summary>
        /// 退货快递单号，退货时返回
        /// </summary>
        public string returnExpressNo { get; set; }
        /// <summary>
        /// 退货快递公司
        /// </summary>
        public string returnExpressCompany { get; set; }
        /// <summary>
        /// 退货物流信息
        /// </summary>
        public string returnAddress { get; set; }
        /// <summary>
        /// 是否需要客户退货: 0 无需退货， 1 需要退货
        /// </summary>
        public string shipNeeded { get; set; }
        /// <summary>
        /// 售后退款是否成功: true 成功, false 失败
        /// </summary>
        public bool refunded { get; set; }
        /// <summary>
        /// 退款状态：0 未发起退款， 1 退款中，2 退款成功， 3 退款失败，4 退款关闭
        /// </summary>
        public string refundStatus { get; set; }
        /// <summary>
        /// 自动/快速退款/快速退款退货 时，确认售后单自动完成时间
        /// </summary>
        public long autoReceiveDeadline { get; set; }
        /// <summary>
        ///是否买家申请了快速退款/快速退款退货
        /// </summary>
        public bool useFastRefund { get; set; }
        /// <summary>
        /// 更新时间
        /// </summary>
        public long updateTime { get; set; }
        /// <summary>
        /// 退货寄往的物流公司code（物流单号不为空且不是无需退货时有效）
        /// </summary>
        public string returnExpressCompanyCode { get; set; }
    }

    public class AfterSaleListModel
    {
        /// <summary>
        /// 所有满足条件的售后单数
        /// </summary>
        public int total { get; set; }
        /// <summary>
        /// 页码
        /// </summary>
        public int pageNo { get; set; }
        /// <summary>
        /// 每页数量
        /// </summary>
        public int pageSize { get; set; }
        /// <summary>
        /// 是否还有下一页
        /// </summary>
        public bool haxNext { get; set; }
        /// <summary>
        /// Summary records for the current page.
        /// </summary>
        public List<AfterSaleModel> simpleAfterSaleList { get; set; }
        /// <summary>
        /// 最大页数
        /// </summary>
        public int maxPageNo { get; set; }
    }
}
