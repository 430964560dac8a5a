/*
 * Plain JSON data shapes for the XiaoHongShu open platform API, with no behavior of their own.
 * Request models derive from BaseRequestModel, which carries the common call parameters (appId,
 * version, sign, timestamp, method, accessToken). Response models describe goods, orders,
 * after-sales, receivers, tokens and stock. With default Json.NET settings the property names are
 * the wire keys, so renaming a property changes which key it binds to. Two naming families sit
 * side by side: camelCase models, and snake_case ones (OrderData, OrderDetail, OrderPage,
 * PageData) whose order results are wrapped by BaseResult subclasses. Units differ by field: money
 * comes as fen, yuan or unlabelled doubles, and times as 13-digit millisecond longs, strings, or a
 * seconds timestamp.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Kingshop.Api.XiaoHongShu
{
    //商品列表查询返回实体
    public class GoodBaseModel
    {
        //商品已创建相关联的skuid，唯一无重复
        public string itemId { get; set; }

        //商品名称
        public string name { get; set; }

        //SKU组合标识，索引使用
        public string splId { get; set; }

        //SKU组合Value的ID组合标识，唯一无重复
        public string spvId { get; set; }

        //商品SPU维度的ID，用于归属聚合维度使用
        public string spuId { get; set; }

        //商品金额，单位分
        public decimal price { get; set; }

        //商品SKU编码，主动对应的商品编码，也与customsSkuId一致
        public string skucode { get; set; }

        //是否可购买/上架
        public string buyable { get; set; }

        //商品条码
        public string barcode { get; set; }

        //库存数量
        public int stock { get; set; }

        //商品状态
        public int status { get; set; }

        //是否冻结，一般为管理员相关动作触发
        public bool freeze { get; set; }

        //创建时间
        public long createTime { get; set; }

        //商品修改时间
        public long updateTime { get; set; }
    }
    //商品列表查询返回实体
    public class GoodBaseListModel
    {
        //当前页码
        public int currentPage { get; set; }

        //每页条数
        public int pageSize { get; set; }

        //总条数
        public int total { get; set; }

        //查询列表数据
        public List<GoodBaseModel> hits { get; set; }
    }

    //售后单列表查询返回实体
    public class ListAfterSaleInfosResponseModel
    {
        //售后单基础信息集合
        public List<AfterSaleBasicInfoModel> afterSaleBasicInfos { get; set; }

        //总条数
        public long totalCount { get; set; }

        //页码
        public int pageNo { get; set; }

        //每页条数
        public int pageSize { get; set; }
    }
    //售后单基础信息
    public class AfterSaleBasicInfoModel
    {
        //售后单id
        public string returnsId { get; set; }

        //售后方式- 退款 1  退货退款 2
        public int returnType { get; set; }

        //退款原因id
        public int reasonId { get; set; }

        //退款原因名称
        public string reasonNameZh { get; set; }

        //售后单状态
        public int status { get; set; }

        //用户id
        public string userId { get; set; }

        //订单id
        public string orderId { get; set; }

        //申请时间
        public long applyTime { get; set; }

        //更新时间
        public long updatedAt { get; set; }

        //到期日
        public long expireTime { get; set; }

        //退款申请说明
        public string desc { get; set; }

        //售后单标签
        public int returnsTag { get; set; }

        //退款申请金额 单位元
        public decimal expectedRefundAmountYuan { get; set; }

        //openAddressId
        public string openAddressId { get; set; }
    }

    //订单详情返回实体
    public class OrderDetailModel
    {
        //小红书订单ID
        public string orderId { get; set; }

        //订单类型 1、保税 2、自营 3、全球直邮 4、一般贸易
        public int orderType { get; set; }

        //订单状态 0订单已取消 1待付款 5已付款待发货 7已发货 10交易成功
        public int orderStatus { get; set; }

        //售后状态0：初始化；1：售后完结；2：售后进行中；
        public int orderAfterSalesStatus { get; set; }

        //取消状态0:未取消;1:待商家取消;2:确认取消
        public int cancelStatus { get; set; }

        //创建时间（13位时间戳）
        public long createdTime { get; set; }

        //付款时间（13位时间戳）
        public long paidTime { get; set; }

        //更新时间（13位时间戳）
        public long updateTime { get; set; }

        //发货时间（13位时间戳）
        public long deliveryTime { get; set; }

        //取消时间（13位时间戳）
        public long cancelTime { get; set; }

        //完结时间（13位时间戳）
        public long finishTime { get; set; }

        //承诺时效送达的时间
        public long promiseLastDeliveryTime { get; set; }

        //物流方案ID
        public string planInfoId { get; set; }

        //物流方案名称
        public string planInfoName { get; set; }

        //国家编码
        public string receiverCountryId { get; set; }

        //国家名称
        public string receiverCountryName { get; set; }

        //省份编码
        public string receiverProvinceId { get; set; }

        //省份名称
        public string receiverProvinceName { get; set; }

        //市编码
        public string receiverCityId { get; set; }

        //市名称
        public string receiverCityName { get; set; }

        //地区编码
        public string receiverDistrictId { get; set; }

        //地区名称
        public string receiverDistrictName { get; set; }

        //用户备注
        public string customerRemark { get; set; }

        //商家备注
        public string sellerRemark { get; set; }

        //飘旗（卖家备注旗帜）1.红 2.黄 3.绿 4.蓝 5.紫；为空时为未飘旗
        public int sellerRemarkFlag { get; set; }

        //预售发货开始时间 （13位时间戳）
        public long presaleDeliveryStartTime { get; set; }

        //预售发货结束时间 （13位时间戳）
        public long presaleDeliveryEndTime { get; set; }

        //产品列表
        public List<GoodsListModel> skuList { get; set; }

        //原始订单ID
        public string originalOrderId { get; set; }

        //总净重
        public int totalNetWeightAmount { get; set; }

        //商品款项总金额
        public int totalPayAmount { get; set; }

        //运费
        public int totalShippingFree { get; set; }

        //是否是需要拆包 不拆包的情况下相同明细数据合并
        public bool unpack { get; set; }

        //运单号
        public string expressTrackingNo { get; set; }

        //物流公司编码
        public string expressCompanyCode { get; set; }

        //物流渠道
        public string logistics { get; set; }

        //收货人姓名
        public string receiverName { get; set; }

        //收件手机号
        public string receiverPhone { get; set; }

        //收件地址
        public string receiverAddress { get; set; }

        //保税额外物流信息
        public BoundExtendInfoModel boundExtendInfo { get; set; }

        //直邮额外物流信息
        public TransferExtendInfoModel transferExtendInfo { get; set; }

        //openAddressId
        public string openAddressId { get; set; }

        //拆包信息
        public List<SimpleDeliveryPackageModel> simpleDeliveryOrderList { get; set; }

        //订单标签列表
        public List<string> orderTagList { get; set; }
    }

    //商品详情列表
    public class GoodsListModel
    {
        //商品SKUID
        public string skuId { get; set; }

        //商品名称
        public string skuName { get; set; }

        //商家编码
        public string erpcode { get; set; }

        //商品规格
        public string skuSpec { get; set; }

        //商品图片地址
        public string skuImage { get; set; }

        //购买件数
        public int skuQuantity { get; set; }

        //sku明细列表
        public List<GoodsSKUModel> skuDetailList { get; set; }

        //总实付款 优惠后实际支付
        public int totalPaidAmount { get; set; }

        //总商家优惠
        public int totalMerchantDiscount { get; set; }

        //总平台优惠
        public int totalRedDiscount { get; set; }

        //总税费
        public int totalTaxAmount { get; set; }

        //总重量
        public int totalNetWeight { get; set; }

        //是否为渠道订单
        public bool isChannel { get; set; }

        //正品精选是否为渠道订单
        public bool channel { get; set; }
    }
    //商品详情sku明细
    public class GoodsSKUModel
    {
        //商品SKUID
        public string skuId { get; set; }

        //商品编码
        public string erpCode { get; set; }

        //商品条码
        public string barcode { get; set; }

        //供应链商品编码
        public string scSkuCode { get; set; }

        //数量
        public int quantity { get; set; }

        //申报海关名称
        public string registerName { get; set; }

        //商品名称
        public string skuName { get; set; }

        //单个单价
        public double pricePerSku { get; set; }

        //单个税费
        public double taxPerSku { get; set; }

        //单个实付
        public double paidAmountPerSku { get; set; }

        //单个预付款价格
        public double depositAmountPerSku { get; set; }

        //单个商家优惠
        public double merchantDiscountPerSku { get; set; }

        //单个红包优惠
        public double redDiscountPerSku { get; set; }

        //商品原价
        public double rawPricePerSku { get; set; }
    }

    //保税额外物流信息
    public class BoundExtendInfoModel
    {
        //海关订单号
        public string payNo { get; set; }

        //支付机构名称
        public string payChannel { get; set; }

        //商品总金额
        public double productValue { get; set; }

        //实际支付金额
        public double payAmount { get; set; }

        //税款总计
        public double taxAmount { get; set; }

        //支付运费
        public double shippingFee { get; set; }

        //优惠金额
        public double discountAmount { get; set; }

        //区域编码列表
        public List<string> zoneCodes { get; set; }
    }

    //直邮额外物流信息
    public class TransferExtendInfoModel
    {
        //国际快递单号
        public string internationalExpressNo { get; set; }

        //订单申报金额
        public double orderDeclaredAmount { get; set; }

        //喷码信息
        public string paintMarker { get; set; }

        //集货地
        public string collectionPlace { get; set; }

        //三段码
        public string threeSegmentCode { get; set; }
    }

    //拆包信息
    public class SimpleDeliveryPackageModel
    {
        //拆包序号
        public int deliveryOrderIndex { get; set; }

        //状态 0 待发货  1已发货   3已取消
        public int status { get; set; }

        //快递单号
        public string expressTrackingNo { get; set; }

        //物流公司编码
        public string expressCompanyCode { get; set; }

        //商品的列表
        public List<string> skuIdList { get; set; }
    }

    //订单列表返回实体
    public class OrderModel
    {
        //订单总数
        public int total { get; set; }

        //第几页
        public int pageNo { get; set; }

        //分页大小
        public int pageSize { get; set; }

        //最大页数
        public int maxPageNo { get; set; }

        //订单列表
        public List<OrderInfoModel> orderList { get; set; }
    }
    //订单返回实体
    public class OrderInfoModel
    {
        //小红书订单ID
        public string orderId { get; set; }

        //订单类型 1、保税 2、自营 3、全球直邮 4、一般贸易
        public int orderType { get; set; }

        //订单状态 0订单已取消 1待付款 5已付款待发货 7已发货 10交易成功
        public int orderStatus { get; set; }

        //售后状态0：初始化；1：售后完结；2：售后进行中；
        public int orderAfterSalesStatus { get; set; }

        //取消状态0:未取消;1:待商家取消;2:确认取消
        public int cancelStatus { get; set; }

        //创建时间（13位时间戳）
        public long createdTime { get; set; }

        //付款时间（13位时间戳）
        public long paidTime { get; set; }

        //更新时间（13位时间戳）
        public long updateTime { get; set; }

        //发货时间（13位时间戳）
        public long deliveryTime { get; set; }

        //取消时间（13位时间戳）
        public long cancelTime { get; set; }

        //完结时间（13位时间戳）
        public long finishTime { get; set; }

        //承诺时效送达的时间
        public long promiseLastDeliveryTime { get; set; }

        //物流方案ID
        public string planInfoId { get; set; }

        //物流方案名称
        public string planInfoName { get; set; }

        //国家编码
        public string receiverCountryId { get; set; }

        //国家名称
        public string receiverCountryName { get; set; }

        //省份编码
        public string receiverProvinceId { get; set; }

        //省份名称
        public string receiverProvinceName { get; set; }

        //市编码
        public string receiverCityId { get; set; }

        //市名称
        public string receiverCityName { get; set; }

        //地区编码
        public string receiverDistrictId { get; set; }

        //地区名称
        public string receiverDistrictName { get; set; }

        //用户备注
        public string customerRemark { get; set; }

        //商家备注
        public string sellerRemark { get; set; }

        //飘旗（卖家备注旗帜）1.红 2.黄 3.绿 4.蓝 5.紫；为空时为未飘旗
        public int sellerRemarkFlag { get; set; }

        //原始订单ID
        public string originalOrderId { get; set; }

        //物流渠道
        public string logistics { get; set; }

        //订单标签列表
        public List<string> orderTagList { get; set; }
    }

    //收件人信息
    public class ReceiverInfoModel
    {
        //小红书订单ID
        public string orderId { get; set; }

        //是否匹配
        public bool matched { get; set; }

        //省份
        public string receiverProvinceName { get; set; }

        //市名称
        public string receiverCityName { get; set; }

        //地区名称
        public string receiverDistrictName { get; set; }

        //收货人姓名
        public string receiverName { get; set; }

        //收件手机号
        public string receiverPhone { get; set; }

        //收件地址
        public string receiverAddress { get; set; }
    }
    //收件人集合信息
    public class ReceiverInfosModel
    {
        //订单集合
        public List<ReceiverInfoModel> receiverInfos { get; set; }
    }

    //令牌返回实体
    public class RefreshTokenModel
    {
        //Token
        public string accessToken { get; set; }

        //Token失效时间
        public long accessTokenExpiresAt { get; set; }

        //刷新Token
        public string refreshToken { get; set; }

        //刷新Token失效时间
        public long refreshTokenExpiresAt { get; set; }

        //商家ID
        public string sellerId { get; set; }

        //商家名称
        public string sellerName { get; set; }
    }


    //基础的请求对象
    public class BaseRequestModel
    {
        //应用ID
        public string appId { get; set; }

        //固定版本号 2.0
        public string version { get; set; }

        //签名 与【公共参数签名】算法文档 保持一致
        public string sign { get; set; }

        //调用时间戳（秒）时间戳的有效期为 2 小时
        public string timestamp { get; set; }

        //API 网关要调用的 API 名称
        public string method { get; set; }

        //调用 API Token
        public string accessToken { get; set; }
    }

    //获取token
    public class AccessTokenRequestModel : BaseRequestModel
    {
        //授权码 在商家管理后台授权回调时返回的值
        public string code { get; set; }
    }

    //刷新token
    public class RefreshTokenRequestModel : BaseRequestModel
    {
        //刷新token
        public string refreshToken { get; set; }
    }

    //下载订单主数据
    public class OrdersRequestModel : BaseRequestModel
    {
        //开始时间
        public long startTime { get; set; }

        //结束时间
        public long endTime { get; set; }

        //时间查询类型 1: 创建时间 2:付款时间 3:更新时间 4:发货时间 5:取消时间 6:完结时间
        public int timeType { get; set; }

        //订单类型 1、保税 2、自营 3、全球直邮 4、一般贸易
        public int orderType { get; set; }

        //订单状态 0订单已取消 1待付款 5已付款待发货 6已发货 10交易成功
        public int? orderStatus { get; set; }

        //分页页码
        public int pageNo { get; set; }
        //分页大小 50条最佳，可根据实际情况调整
        public int pageSize { get; set; }
    }

    //订单明细
    public class OrderDetailRequestModel : BaseRequestModel
    {
        //小红书订单ID
        public string orderId { get; set; }
    }

    //查询收件人
    public class ReceiverQueriesRequestModel : BaseRequestModel
    {
        //查询列表
        public List<ReceiverQueriesModel> receiverQueries { get; set; }
        //是否只查询openAddressId存在数据
        public bool isReturn { get; set; }
    }

    //查询收件人
    public class ReceiverQueriesModel
    {
        //订单ID
        public string orderId { get; set; }

        //openAddressId
        public string openAddressId { get; set; }
    }

    //发货
    public class DeliverRequestModel : BaseRequestModel
    {
        //小红书订单ID
        public string orderId { get; set; }

        //快递单号
        public string expressNo { get; set; }

        //物流码
        public string expressCompanyCode { get; set; }

        //物流公司名称
        public string expressCompanyName { get; set; }

        //商品是否拆分包发货
        public bool unpack { get; set; }

        //商家发货的商品集合
        public List<string> skuIdList { get; set; }
    }

    //商品列表请求对象
    public class QueryGoodsRequestModel:BaseRequestModel
    {
        //分页页码
        public int pageNo { get; set; }

        //分页大小
        public int pageSize { get; set; }
    }

    //商品上下架
    public class UpdateAvailabilityRequestModel : BaseRequestModel
    {
        //true：上架；false：下架
        public bool available { get; set; }

        //商品skuID
        public string skuId { get; set; }
    }

    //库存管理
    public class UpdateStockRequestModel : BaseRequestModel
    {
        //库存值
        public int qty { get; set; }

        //商品skuID
        public string skuId { get; set; }
    }

    //库存管理
    public class GetStockRequestModel : BaseRequestModel
    {
        //商品skuID
        public string skuId { get; set; }
    }

    //售后列表下载
    public class AfterSaleRequestModel: BaseRequestModel
    {
        //分页页码
        public int pageNo { get; set; }

        //分页大小 
        public int pageSize { get; set; }

        //开始时间格式：yyyy-MM-dd H:mm:ss
        public string startTime { get; set; }

        //结束时间 格式：yyyy-MM-dd H:mm:ss
        public string endTime { get; set; }

        //时间查询类型 1、创建时间 2、修改时间 
        public int timeType { get; set; }

        //是否启用hasNext 知道有下一页 值：true 或false，不能为空
        public bool useHasNext { get; set; }

        //售后单类型	1退款 2退货退款
        public int? returnType { get; set; }
    }

    //售后详情
    public class AfterSaleDetailRequestModel : BaseRequestModel
    {
        //售后单ID
        public string afterSaleId { get; set; }
    }
    
    //售后列表查询
    public class ListAfterSaleInfosRequestModel: BaseRequestModel
    {
        //分页页码
        public int pageNo { get; set; }

        //分页大小
        public int pageSize { get; set; }

        //订单ID
        public string orderId { get; set; }

        //售后单状态
        public List<int> statuses { get; set; }

        //售后方式：退款 1 退货退款 2
        public List<int> returnTypes { get; set; }

        //起始时间
        public long startTime { get; set; }

        //终止时间
        public long endTime { get; set; }

        //时间查询类型：1 创建时间 2 更新时间 3 到期日
        public int timeType { get; set; }
    }

    //售后单列表查询
    public class AfterSaleInfoRequestModel : BaseRequestModel
    {
        //售后单id
        public string returnsId { get; set; }

        //是否需要商家修改退款申请单（协商）记录
        public bool needNegotiateRecord { get; set; }
    }

    //取消电子面单
    public class cancelEbillOrderRequest : BaseRequestModel
    {
        //物流公司编码
        public string cpCode { get; set; }

        //快递单号，对应account_number的值
        public string waybillCode { get; set; }

    }

    //取消电子面单返回实体
    public class cancelEbillOrderResponse
    {
        //错误码
        public decimal error_code { get; set; }

        //成功
        public bool success { get; set; }

        //错误描述
        public string error_msg { get; set; }

        //数据
        public Data data { get; set; }
    }
    //取消电子面单返回数据
    public class Data
    {

        //子错误码
        public string subErrorCode { get; set; }
    }

    //库存信息
    public class StockInfoModel
    {
        //可用库存
        public int available { get; set; }

        //机器库存
        public int standalone { get; set; }

        //锁定库存
        public int reserved { get; set; }

        //总库存
        public int total { get; set; }
    }
    /// <summary>
    /// Pairs a SKU id with its stock breakdown. skuStock holds the available, standalone, reserved
    /// and total counts of StockInfoModel, and it stays null after deserialization when the payload
    /// has no skuStock object.
    /// </summary>
    public class GoodsStockInfoModel
    {
        //商品sku
        public string skuId { get; set; }

        //库存信息
        public StockInfoModel skuStock { get; set; }
    }

    //订单列表返回实体
    public class OrderData
    {
        //包裹ID
        public string package_id { get; set; }

        //创建时间（13位时间戳）
        public string time { get; set; }

        //确认时间（13位时间戳）
        public string confirm_time { get; set; }

        //物流公司编码
        public string express_company_code { get; set; }

        //物流公司名称
        public string express_company_name { get; set; }

        //物流单号（可传1个或多个，若有多运单号可用逗号分隔）
        public string express_no { get; set; }

        //状态 状态：-1已取消 0待发货 1已发货（默认）
        public string status { get; set; }

        //sku编码
        public string item_number { get; set; }
    }

    //订单明细返回实体
    public class OrderDetail
    {
        //包裹ID
        public string package_id { get; set; }

        //创建时间（13位时间戳）
        public string time { get; set; }

        //付款时间（13位时间戳）
        public string pay_time { get; set; }

       

        //物流公司编码
        public string express_company_code { get; set; }

        //物流公司名称
        public string express_company_name { get; set; }

        //物流单号
        public string express_no { get; set; }

        //状态 状态：-1已取消 0待发货 1已发货（默认）
        public string status { get; set; }

        //收货人姓名
        public string receiver_name { get; set; }

        //收货人电话
        public string receiver_phone { get; set; }

        //地址
        public string receiver_address { get; set; }

        //省
        public string province { get; set; }

        //市
        public string city { get; set; }

        //镇
        public string district { get; set; }
        
        //总重量 Kg(仅跨境保税订单返回)
        public double? total_net_weight { get; set; }

        //订单付款金额（仅跨境保税订单、全球订单返回）
        public double? pay_amount { get; set; }

        //国际物流单号（仅跨境全球订单返回）
        public string international_express_no { get; set; }

        //承诺时效送达的时间
        public string delivery_time_preference { get; set; }

        /// <summary>
        /// Goods lines of the package. Each OrderGoodsItem carries qty, the doubles price and
        /// pay_price, and a net_weight that is returned only for cross-border goods. The list is
        /// null when the payload omits it. Because the amounts are doubles, sums built from them
        /// can carry binary rounding, for example 0.1 + 0.2 gives 0.30000000000000004.
        /// </summary>
        public IList<OrderGoodsItem> item_list { get; set; }
    }
    //商品信息
    public class OrderGoodsItem
    {
        //条码
        public string barcode { get; set; }

        //商品名称
        public string item_name { get; set; }

        //规格
        public string specification { get; set; }

        //购买数量
        public int qty { get; set; }

        //单价
        public double price { get; set; }

        //价格
        public double pay_price { get; set; }

        //单个商品重量kg(仅跨境商品返回)
        public double net_weight { get; set; }

        //申报海关名称
        public string register_name { get; set; }
    }

    //订单列表返回实体
    public class OrderPage:PageData
    {
        /// <summary>
        /// Packages of one page, each an OrderData row with snake_case keys. The paging counters
        /// current_page, page_size, total_page and total_number are inherited from PageData, so one
        /// object carries both the rows and their position in the result set.
        /// </summary>
        public IList<OrderData> package_list { get; set; }
    }

    /// <summary>
    /// Result envelope for an order page call. BaseResult supplies whatever common fields it
    /// declares, and this subclass adds only the typed page payload.
    /// </summary>
    public class OrderPageResult : BaseResult
    {
        /// <summary>
        /// Page payload, left null when the response has no data object. This property named Data
        /// is unrelated to the Data class declared above for the e-bill cancel response.
        /// </summary>
        public OrderPage Data { get; set; }
    }
    /// <summary>
    /// Result envelope for a single order detail call. It is built the same way as OrderPageResult
    /// but carries one OrderDetail instead of a page.
    /// </summary>
    public class OrderDetailResult : BaseResult
    {
        /// <summary>
        /// Detail payload holding the receiver, address, weight and item_list fields. It is null
        /// when the response has no data object, so readers need to check it before dereferencing.
        /// </summary>
        public OrderDetail Data { get; set; }
    }

    /// <summary>
    /// OptOut makes Json.NET serialize every public member unless that member is marked JsonIgnore.
    /// This is already the default for a plain class, so the attribute changes nothing for these
    /// four properties until one of them carries JsonIgnore.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class PageData
    {
        /// <summary>
        /// Index of the page these rows belong to, as returned. Nothing here checks it against
        /// total_page.
        /// </summary>
        public int current_page { get; set; }

        /// <summary>
        /// Rows per page. As an example, 120 rows at 50 per page make a consistent reply with
        /// total_page 3, where the last page holds 20 rows.
        /// </summary>
        public int page_size { get; set; }

        /// <summary>
        /// Page count supplied directly in the reply, so callers can loop up to it without
        /// dividing. PageDataV1 has no such field.
        /// </summary>
        public int total_page { get; set; }

        /// <summary>
        /// Number of rows across all pages, not the count on this page.
        /// </summary>
        public int total_number { get; set; }
    }

    /// <summary>
    /// Alternative paging shape with only current_page, page_size and total. It is not a base of
    /// OrderPage. A caller that needs a page count must compute it as the ceiling of total over
    /// page_size, for example total 101 with page_size 50 gives 3.
    /// </summary>
    public class PageDataV1
    {
        /// <summary>
        /// Index of the returned page.
        /// </summary>
        public int current_page { get; set; }

        /// <summary>
        /// Rows per page; it is the divisor when deriving a page count from total.
        /// </summary>
        public int page_size { get; set; }

        /// <summary>
        /// Row count across all pages; this is the only size figure this shape provides.
        /// </summary>
        public int total { get; set; }
    }
}
