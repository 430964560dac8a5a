/*
 * Wraps a remote RDS SOAP service for one Taobao customer. The constructor first rejects an
 * expired authorization, then attaches the RDS SOAP header to a shared proxy and reads the default
 * endpoint from configuration. Many methods report the platform API name through
 * Tool.CallApiSuccess and then send the request one of two ways. One way serializes a payload to
 * JSON for the generic CallAction or CallActionZip routes, which build a fresh proxy per call and
 * deserialize into a Result type. The other calls a dedicated typed method on the shared proxy.
 * Every request carries a timestamp and a signature that GetRdsSign computes by reflecting over
 * the proxy method about to be called.
 */
using System;
using System.Collections.Generic;
using Torvoza.Kingshop.Api.TaoBao;
using Torvoza.Kingshop.Commons;
using System.Data;
using Torvoza.Json;
using Torvoza.Core;
using Kingshop.Entity;
using Kingshop.Safe.Api.TaoBao;
using CommonExtend;
using Top.Api.Util;
using System.Reflection;
namespace Kingshop.Api.Taobao
{
    /// <summary>
    /// 淘宝客户端
    /// </summary>
    public partial class ApiClient
    {
        #region 变量
        /// <summary>
        /// RDS
        /// </summary>
        private readonly RegentRDSService _RDS;

        /// <summary>
        /// Supplies the SellerNo that the wrappers pass to Tool.CallApiSuccess. It is stored only
        /// after the constructor's authorization check passes.
        /// </summary>
        private readonly Kingshop.Entity.KSCustomerEx _ksCustomerEx;

        /// <summary>
        /// Replaced in the constructor by the configured value. CallRdsAction and CallRdsActionZip
        /// point their per-call proxy here unless a non-blank override URL is given. The typed
        /// methods that go through the shared _RDS proxy never read it.
        /// </summary>
        private readonly string _rdsUrlDefault = "";

        /// <summary>
        /// Platform name passed with every Tool.CallApiSuccess call in this class.
        /// </summary>
        private readonly string _platformName = "淘宝";

        /// <summary>
        /// Sent as the client key argument to GetOrdersLog, GetPurchaseOrdersLog and
        /// GetJinxiaoOrdersLog. GetRdsSign skips any parameter named ClientKey, so this value never
        /// enters a signature.
        /// </summary>
        private const string ClientKey = "系统";
        /// <summary>
        /// Sent alongside ClientKey to the same log methods, and likewise kept out of every
        /// signature because GetRdsSign filters the name SID.
        /// </summary>
        private const string SID = "0000000000";
        /// <summary>
        /// Key handed to TopUtils.SignTopRequest in GetRdsSign. Changing it changes every signature
        /// this class sends, on both the JSON routes and the typed calls.
        /// </summary>
        private static readonly string _signSecret = "YOUR_SIGN_SECRET";

        /// <summary>
        /// 双11退款RDS的URL
        /// </summary>
        private readonly string _doubleElevenAgRefundUrl = "https://rds.example/RegentRDSService.asmx";

        /// <summary>
        /// 宝贝变化RDS的URL
        /// </summary>
        private readonly string _ModifySkuNotifyUrl = "https://rds.example/RegentRDSService.asmx";

        #endregion 变量

        #region 构造
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="ksCustomerEx">客户信息</param>
        public ApiClient(Kingshop.Entity.KSCustomerEx ksCustomerEx)
        {
            // Throws before any field is assigned, so no instance exists for an expired customer.
            // The one-day offset equals the default of IsAuthorizationExpired_TAOBAO.
            Torvoza.Kingshop.Commons.Common.ThrowIsAuthorizationExpired(ksCustomerEx.KSCustomer_ID, ksCustomerEx.SessionKeyOverdue, 1d);
            _ksCustomerEx = ksCustomerEx;
            // Shared proxy for the typed calls below. Its header is set once here, while
            // CallRdsAction and CallRdsActionZip each build and head their own proxy.
            _RDS = new RegentRDSService();
            _RDS.MySoapHeaderValue = RDSSoapHeader.GetHeader();
            // Read once per instance, so a later change to this setting only reaches ApiClient
            // objects created afterwards.
            _rdsUrlDefault = CommonExtend.Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "RDS");
        }
        #endregion

        #region 核心方法
        /// <summary>
        /// 调用RDS api
        /// </summary>
        /// <param name="action"></param>
        /// <param name="value"></param>
        /// <param name="rdsUrl">传了该字段，则不同URL的RDS，主要用于：双11退款业务</param>
        /// <returns></returns>
        private string CallRdsAction(string action, object value, string rdsUrl = "")
        {
            // A null payload is sent as an empty string, and that same empty string is what gets
            // signed. Otherwise the object is serialized once, so the signed text and the sent
            // text are identical.
            var jsonValue = value == null ? string.Empty : Converter.SerializeObject(value);
            // This local proxy shadows the _RDS field, so the URL assignment below affects only
            // this call and never the shared proxy.
            var _RDS = new RegentRDSService();
            _RDS.MySoapHeaderValue = RDSSoapHeader.GetHeader();
            // The same timestamp string must go both into the signature and into the call.
            // Regenerating it between the two steps would break the pairing.
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // "CallAction" must name the proxy method invoked below. GetRdsSign reflects on that
            // method's parameters and pairs them, in declaration order, with these three values.
            var sign = GetRdsSign("CallAction", new[] { action, jsonValue, timeStap });
            _RDS.Url = _rdsUrlDefault;
            // A null or blank rdsUrl keeps the default endpoint. GetResultObject defaults it to
            // null and the other wrappers to an empty string, and both fall through here.
            if (!string.IsNullOrWhiteSpace(rdsUrl))
            {
                _RDS.Url = rdsUrl;
            }
            // Returns the raw reply text; each Get* wrapper deserializes it into its own Result
            // type.
            return _RDS.CallAction(action, jsonValue, timeStap, sign);
        }

        /// <summary>
        /// 调用RDS api
        /// </summary>
        /// <param name="action"></param>
        /// <param name="value"></param>
        /// <param name="rdsUrl">传了该字段，则不同URL的RDS，主要用于：双11退款业务</param>
        /// <returns></returns>
        private byte[] CallRdsActionZip(string action, object value, string rdsUrl = "")
        {
            // Follows the same steps as CallRdsAction but returns compressed bytes, which the *Zip
            // wrappers decompress to JSON text before deserializing.
            var jsonValue = value == null ? string.Empty : Converter.SerializeObject(value);
            var _RDS = new RegentRDSService();
            _RDS.MySoapHeaderValue = RDSSoapHeader.GetHeader();
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // The signing action name follows the proxy method actually called. Signing as
            // "CallAction" here would take that method's parameter list instead.
            var sign = GetRdsSign("CallActionZip", new[] { action, jsonValue, timeStap });
            _RDS.Url = _rdsUrlDefault;
            if (!string.IsNullOrWhiteSpace(rdsUrl))
            {
                _RDS.Url = rdsUrl;
            }
            return _RDS.CallActionZip(action, jsonValue, timeStap, sign);
        }

        /// <summary>
        /// Reports tmall.item.outerid.update and then sends num_iid as a long. A non-numeric or
        /// out-of-range webGoodsNum makes long.Parse throw after the report but before any RDS
        /// call.
        /// </summary>
        public ResultString UpdateGoodsInfo(string webGoodsNum, string webGoods_No, string sessionKey)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo,_platformName,"tmall.item.outerid.update");
            return GetResultString("Goods.UpdateGoodsInfo", new { num_iid = long.Parse(webGoodsNum), outer_id = webGoods_No, SessionKey = sessionKey });
        }
        /// <summary>
        /// Reported under the same API name as UpdateGoodsInfo. outer_id goes out as an empty
        /// string and only sku_outer_id carries the barcode. Both webGoodsNum and sku_id must parse
        /// as long: "123" works, while "12a" throws FormatException before anything is sent.
        /// </summary>
        public ResultString UpdateSkuInfo(string webGoodsNum, string sku_id, string barcode, string sessionKey)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "tmall.item.outerid.update");
            return GetResultString("Goods.UpdateSkuInfo", new { outer_id = string.Empty, num_iid = long.Parse(webGoodsNum), sku_id = long.Parse(sku_id), sku_outer_id = barcode, SessionKey = sessionKey });
        }

        /// <summary>
        /// Uncompressed routes: each wrapper runs CallRdsAction and deserializes the returned JSON
        /// into its Result type. Only GetResultObject and GetResultDataSet accept an endpoint
        /// override.
        /// </summary>
        public Result GetResult(string action, object value = null)
        {
            string rdsResult = CallRdsAction(action, value);
            return  Converter.DeserializeObject<Result>(rdsResult);
        }

        /// <summary>
        /// rdsUrl defaults to null here. CallRdsAction treats null like blank and falls back to the
        /// configured default endpoint.
        /// </summary>
        public ResultObject GetResultObject(string action, object value = null,string rdsUrl = null)
        {
            string rdsResult = CallRdsAction(action, value, rdsUrl);
            return Converter.DeserializeObject<ResultObject>(rdsResult);
        }

        public ResultString GetResultString(string action, object value = null)
        {
            string rdsResult = CallRdsAction(action, value);
            return Converter.DeserializeObject<ResultString>(rdsResult);
        }

        public ResultDataTable GetDataTable(string action, object value = null)
        {
            string rdsResult = CallRdsAction(action, value);
            return Converter.DeserializeObject<ResultDataTable>(rdsResult);
        }

        public ResultDataSet GetResultDataSet(string action, object value = null,string rdsUrl="")
        {
            string rdsResult = CallRdsAction(action, value, rdsUrl);
            return Converter.DeserializeObject<ResultDataSet>(rdsResult);
        }

        /// <summary>
        /// Compressed routes: CallRdsActionZip returns bytes, ZipService.Decompress2String turns
        /// them into JSON text, and that text is deserialized. Only GetResultDataSetZip accepts an
        /// endpoint override.
        /// </summary>
        public Result GetResultZip(string action, object value = null)
        {
            byte[] rdsResult = CallRdsActionZip(action, value);
            string resultString = ZipService.Decompress2String(rdsResult);
            return Converter.DeserializeObject<Result>(resultString);
        }

        public ResultObject GetResultObjectZip(string action, object value = null)
        {
            byte[] rdsResult = CallRdsActionZip(action, value);
            string resultString = ZipService.Decompress2String(rdsResult);
            return Converter.DeserializeObject<ResultObject>(resultString);
        }

        public ResultString GetResultStringZip(string action, object value = null)
        {
            byte[] rdsResult = CallRdsActionZip(action, value);
            string resultString = ZipService.Decompress2String(rdsResult);
            return Converter.DeserializeObject<ResultString>(resultString);
        }

        public ResultDataTable GetDataTableZip(string action, object value = null)
        {
            byte[] rdsResult = CallRdsActionZip(action, value);
            string resultString = ZipService.Decompress2String(rdsResult);
            return Converter.DeserializeObject<ResultDataTable>(resultString);
        }

        public ResultDataSet GetResultDataSetZip(string action, object value = null, string rdsUrl = "")
        {
            byte[] rdsResult = CallRdsActionZip(action, value, rdsUrl);
            string resultString = ZipService.Decompress2String(rdsResult);
            return Converter.DeserializeObject<ResultDataSet>(resultString);
        }

        #endregion

        #region 退款业务

        //大RDS

        /// <summary>
        /// 获取退款通知数量
        /// </summary>
        /// <param name="BTime">起始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <returns>退款通知数量</returns>
        public ResultObject GetIntentRefundCount(DateTime BTime, DateTime ETime, string Seller_Nick)
        {
            // Uses the uncompressed route on the default endpoint and reports no platform API. The
            // paging call below uses the compressed route instead.
            return GetResultObject("TmcTopic.GetIntentRefundCount", new { BTime, ETime, Seller_Nick});
        }

        /// <summary>
        /// 获取退款通知
        /// </summary>
        /// <param name="BTime">起始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <returns>退款通知集合</returns>
        public ResultDataSet GetIntentRefundData(DateTime BTime, DateTime ETime, string Seller_Nick, int PageIndex, int PageSize)
        {
            // Fetches one compressed page. PageIndex and PageSize are forwarded as given, with no
            // range check in this class.
            return GetResultDataSetZip("TmcTopic.GetIntentRefund", new
            {
                BTime,
                ETime,
                Seller_Nick,
                PageIndex,
                PageSize,
            });
        }

        /// <summary>
        /// 通知网车平台退款订单状态改变
        /// </summary>
        /// <param name="Tid">淘宝交易号</param>
        /// <param name="Oid">淘宝子交易号</param>
        /// <param name="Status">退款状态</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns></returns>
        public ResultString UpdateOrderMsg(long Tid, long Oid, long Status, string SessionKey)
        {
            // Tid, Oid and Status travel as JSON numbers inside the payload. Only the serialized
            // string is signed, so GetRdsSign's type filtering never sees these values.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.rdc.aligenius.ordermsg.update");
            return GetResultString("Refund.OrderMsgUpdate", new
            {
                Tid,
                Oid,
                Status,
                SessionKey,
            });
        }

        //小RDS

        /// <summary>
        /// 授予一个权限列表给一个用户
        /// </summary>
        /// <param name="Topics">权限主题列表</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns></returns>
        public ResultString TmcUserPermit(string Topics, string SessionKey)
        {
            // Topics is passed through as a single string; how several topics are joined is left
            // to the caller.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.tmc.user.permit");
            return GetResultString("TmcService.UserPermit", new { Topics, SessionKey, });
        }

        /// <summary>
        /// 新建用户分组
        /// </summary>
        /// <param name="GroupName">分组名称</param>
        /// <param name="Nicks">会员昵称列表</param>
        /// <param name="UserPlatform">用户所属平台类型</param>
        /// <returns></returns>
        public ResultString TmcGroupAdd(string GroupName, string Nicks, string UserPlatform)
        {
            // Unlike the surrounding wrappers, this payload carries no SessionKey, only the group
            // name, the nicks and the platform type.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.tmc.group.add");
            return GetResultString("TmcService.GroupAdd", new { GroupName, Nicks, UserPlatform });
        }

        #endregion 退款业务

        #region 库存业务

        /// <summary>
        /// 为底层商品的SKU增加或者减少库存(已经废弃使用UpdateSkuStockNewWithResult方法)
        /// </summary>
        /// <param name="NumIid">商品ID</param>
        /// <param name="SkuId">产品信息ID</param>
        /// <param name="Quantity">增量</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns></returns>
        public ResultString UpdateSkuStockWithResult(string NumIid, string SkuId, int Quantity, string SessionKey)
        {
            // Reports taobao.item.quantity.update. NumIid and SkuId stay strings in the payload,
            // so unlike UpdateGoodsInfo nothing here parses them or throws on a non-numeric id.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.item.quantity.update");
            return GetResultString("Stock.UpdateSkuStockWithResult", new
            {
                NumIid, 
                SkuId,
                Quantity,
                SessionKey,
            });
        }

        /// <summary>
        /// 更新天猫sku库存接口
        /// </summary>
        /// <param name="NumIid">商品ID</param>
        /// <param name="Properties">属性</param>
        /// <param name="Quantity">增量</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns></returns>
        public ResultString UpdateSkuStockNewWithResult(string NumIid, string Properties, int Quantity, string SessionKey)
        {
            // Identifies the SKU by its Properties combination rather than by SkuId, and is
            // reported as taobao.item.sku.update.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.item.sku.update");
            return GetResultString("Stock.UpdateSkuStockNewWithResult", new
            {
                NumIid,
                Properties,
                Quantity,
                SessionKey,
            });
        }

        /// <summary>
        /// 更新分销子货品库存，支持按增量或绝对值修改
        /// </summary>
        /// <param name="ProductId">商品ID</param>
        /// <param name="Properties">要修改的sku属性组合</param>
        /// <param name="Quantity">库存数量</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns></returns>
        public ResultString UpdateFXSkuStockWithResult(string ProductId, string Properties, int Quantity, string SessionKey)
        {
            // JSON-route counterpart of UpdateFXSkuStock. It reports the same API name but returns
            // a deserialized ResultString.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.fenxiao.product.sku.update");
            return GetResultString("Stock.UpdateFXSkuStockWithResult", new { ProductId, Properties, Quantity, SessionKey });
        }

        /// <summary>
        /// 为底层商品的SKU增加或者减少库存，可选择增量还是绝对值
        /// </summary>
        /// <param name="NumIid">商品ID</param>
        /// <param name="SkuId">产品信息ID</param>
        /// <param name="Quantity">数量</param>
        /// <param name="Type">类型:1表示增量 2表示绝对值</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns></returns>
        public ResultString UpdateSkuStockByTypeWithResult(string NumIid, string SkuId, int Quantity, int Type, string SessionKey)
        {
            // Type is forwarded unchecked, so a value other than 1 or 2 reaches the service as-is.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.item.quantity.update");
            return GetResultString("Stock.UpdateSkuStockByTypeWithResult", new
            {
                NumIid, SkuId, Quantity, Type, SessionKey
            });
        }

        #endregion 库存业务

        #region 系统业务

        /// <summary>
        /// 根据名称获取字典数据表
        /// </summary>
        /// <param name="name">配置名称</param>
        /// <returns>字典数据表</returns>
        public ResultDataSet GetOptions(string name)
        {
            // When the configuration key is empty, the compiled-in URL is used instead.
            var url = CommonExtend.Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "DoubleElevenAgRefundUrl");
            var Url = _doubleElevenAgRefundUrl;
            if (!string.IsNullOrWhiteSpace(url))
            {
                Url = url;
            }

            // Uses the uncompressed route with the resolved URL. The setting is read on every
            // call, so edits take effect without creating a new client.
            return GetResultDataSet("Options.GetOptions", new { name }, Url);
        }

        #endregion 系统业务

        #region 售中售后业务

        /// <summary>
        /// 订单取详情资料
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public ResultString WayBillIiGet(string json)
        {
            // Bypasses CallRdsAction because json is already serialized. It is signed and sent
            // exactly as received, so a null json is signed and sent as null rather than as an
            // empty string.
            var method = "ExpressEBill.WayBillIiGet";
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // Signed as CallAction because the shared proxy's CallAction method is what gets
            // invoked below.
            var sign = GetRdsSign("CallAction", new[] { method, json, timeStap });
            // Reported after signing but before sending, so the report happens even when the call
            // then fails.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "cainiao.waybill.ii.get");
            // Goes through the shared _RDS proxy, whose Url this class never sets, rather than the
            // _rdsUrlDefault endpoint that CallRdsAction would use.
            string rdsResult = _RDS.CallAction(method, json, timeStap, sign);
            return Converter.DeserializeObject<ResultString>(rdsResult);
        }

        /// <summary>
        /// 修改用户地址
        /// </summary>
        public ResultString ModifyAddress(long tid, string receiver_name, string receiver_phone,
            string receiver_mobile, string receiver_state, string receiver_city, string receiver_district, string receiver_address,
            string receiver_zip, string SessionKey)
        {
            // Reports the address update and then sends every address part in one JSON payload;
            // tid stays a long number there.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.trade.shippingaddress.update");
            return GetResultString("Orders.ModifyAddress", new
            {
                tid, receiver_name,receiver_phone, receiver_mobile, receiver_state, receiver_city, receiver_district, receiver_address, receiver_zip,
                SessionKey
            });
        }

        /// <summary>
        /// 天猫使用外呼系统取消订单发货，调用奥讯物流接口取消奥讯订单
        /// </summary>
        /// <param name="tid">交易ID</param>
        /// <param name="oid">订单ID</param>
        /// <param name="refund_id">退货ID</param>
        /// <param name="status">退款同步状态</param>
        /// <param name="operate_time">操作时间</param>
        /// <param name="refund_fee">退款金额</param>
        /// <param name="outer_id">商家编码</param>
        /// <param name="auction_id">商品ID</param>
        /// <param name="auction_num">购买数量</param>
        /// <param name="msg">退款原因</param>
        /// <param name="sessionKey"></param>
        /// <returns></returns>
        public ResultString AGSendGoodsCancel(long? tid, long? oid, long? refund_id, string status,
            DateTime? operate_time, long? refund_fee, string outer_id, long? auction_id, long? auction_num,
            string msg, string sessionKey)
        {
            // The JSON keys come from the anonymous object, not from the parameters, so the
            // session key is sent as SessionKey even though the parameter is sessionKey.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.rdc.aligenius.sendgoods.cancel");
            return GetResultString("Refund.AGSendGoodsCancel", new
            {
                tid, oid, refund_id, operate_time, refund_fee, status, outer_id, auction_id,
                auction_num, msg, SessionKey = sessionKey
            });
        }

        /// <summary>
        /// 直接推送交易事件到奇门
        /// </summary>
        /// <param name="tid">交易ID</param>
        /// <param name="status">订单状态</param>
        /// <param name="sessionKey"></param>
        /// <returns></returns>
        public ResultString EventProduce(string tid, string status, string sessionKey)
        {
            // The payload renames status and tid to Status and Tid but keeps sessionKey lowercase.
            // These anonymous-member names are exactly the keys the service receives.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.qimen.event.produce");
            return GetResultString("Qimen.EventProduce",
                new
                {
                    Status = status,
                    Tid = tid,
                    sessionKey
                });
        }

        /// <summary>
        /// 供奇门调用使用的创建订单接口（自有接口）
        /// </summary>
        /// <param name="Memo">备注</param>
        /// <param name="SessionKey"></param>
        /// <returns></returns>
        public ResultString QimenTradeUserAdd(string Memo,string SessionKey)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.qimen.trade.user.add");
            // Sent to the TopTool action group even though it is reported as a Qimen API.
            return GetResultString("TopTool.QimenTradeUserAdd", new { Memo, SessionKey});
        }
        #endregion 售中售后业务

        #region 共通业务

        #region 宝贝变化

        /// <summary>
        /// 获取宝贝变化通知数量
        /// </summary>
        /// <param name="BTime">起始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="AppKey">AppKey</param>
        /// <returns>宝贝变化通知数量</returns>
        public ResultObject GetModifySkuNotifyCount(DateTime BTime, DateTime ETime, string Seller_Nick, string AppKey)
        {
            // Looked up on every call. _ModifySkuNotifyUrl is used whenever the configured value
            // comes back blank.
            var url = CommonExtend.Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "ModifySkuNotifyUrl");
            var Url = _ModifySkuNotifyUrl;
            if (!string.IsNullOrWhiteSpace(url))
            {
                Url = url;
            }

            // The count goes through the uncompressed route while the matching page call below
            // uses the compressed one, and both honour the same endpoint override.
            return GetResultObject("TmcTopic.GetModifySkuNotifyCount", new { BTime, ETime, Seller_Nick, AppKey }, Url);
        }

        /// <summary>
        /// 获取宝贝变化通知
        /// </summary>
        /// <param name="BTime">起始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <param name="AppKey">AppKey</param>
        /// <returns>宝贝变化通知集合</returns>
        public ResultDataSet GetModifySkuNotify(DateTime BTime, DateTime ETime, string Seller_Nick, int PageIndex, int PageSize, string AppKey)
        {
            var url = CommonExtend.Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "ModifySkuNotifyUrl");
            var Url = _ModifySkuNotifyUrl;
            if (!string.IsNullOrWhiteSpace(url))
            {
                Url = url;
            }

            // Fetches one compressed page from the resolved endpoint. AppKey travels inside the
            // payload and is covered by the single signature over the JSON text.
            return GetResultDataSetZip("TmcTopic.GetModifySkuNotify", new { BTime, ETime, Seller_Nick, PageIndex, PageSize, AppKey }, Url);
        }

        #endregion 宝贝变化

        #region 渠道订单
        /// <summary>
        /// 获取渠道订单总数
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="O2oCustomerID">O2o客户ID</param>
        /// <param name="BTime">开始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <returns>订单总数</returns>
        public int GetO2oOrdersCount(string Seller_Nick, string O2oCustomerID, DateTime BTime, DateTime ETime)
        {
            // Typed proxy call: the timestamp and signature are built here and the int result is
            // returned directly, with no deserialization step.
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // DateTime values enter the signature as yyyy-MM-dd HH:mm:ss text while the proxy
            // receives the DateTime itself. Two times differing only in milliseconds therefore
            // sign identically. The values follow the proxy's parameter order: nick, store id,
            // start, end, timestamp.
            var sign = GetRdsSign("GetO2oOrdersCount", new[] { Seller_Nick, O2oCustomerID, BTime.ToString("yyyy-MM-dd HH:mm:ss"), ETime.ToString("yyyy-MM-dd HH:mm:ss"), timeStap });
            return _RDS.GetO2oOrdersCount(Seller_Nick, O2oCustomerID, BTime, ETime, timeStap, sign);
        }

        /// <summary>
        /// 获取渠道订单集合
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="O2oCustomerID">O2o客户ID</param>
        /// <param name="BTime">开始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <returns>订单集合</returns>
        public DataSet GetO2oOrders(string Seller_Nick, string O2oCustomerID, DateTime BTime, DateTime ETime, int PageIndex, int PageSize)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // Seven values for seven signed parameters. PageIndex and PageSize are signed as
            // decimal text, so page 2 with size 50 signs as "2" and "50".
            var sign = GetRdsSign("GetO2oOrders", new[] { Seller_Nick, O2oCustomerID, BTime.ToString("yyyy-MM-dd HH:mm:ss"), ETime.ToString("yyyy-MM-dd HH:mm:ss"), PageIndex.ToString(), PageSize.ToString(), timeStap });
            var bytes = _RDS.GetO2oOrders(Seller_Nick, O2oCustomerID, BTime, ETime, PageIndex, PageSize, timeStap, sign);
            // The proxy returns compressed bytes. Decompress2DataSet rebuilds the DataSet, which
            // is returned unchanged.
            var ds = ZipService.Decompress2DataSet(bytes);
            return ds;
        }
        #endregion 渠道订单

        #region 普通销售订单
        /// <summary>
        /// 获取普通销售订单总数
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="BTime">开始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <returns>订单总数</returns>
        public int GetOrdersCount(string Seller_Nick, DateTime BTime, DateTime ETime)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetOrdersCount", new[] { Seller_Nick, BTime.ToString("yyyy-MM-dd HH:mm:ss"), ETime.ToString("yyyy-MM-dd HH:mm:ss"), timeStap });
            return _RDS.GetOrdersCount(Seller_Nick, BTime, ETime, timeStap, sign);
        }

        /// <summary>
        /// 获取普通销售订单集合
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="BTime">开始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <returns>订单集合</returns>
        public DataSet GetOrders(string Seller_Nick, DateTime BTime, DateTime ETime, int PageIndex, int PageSize, string SessionKey)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // SessionKey sits between PageSize and the timestamp to match the proxy's parameter
            // list. Reordering these values would pair them with the wrong names in GetRdsSign and
            // produce a different signature.
            var sign = GetRdsSign("GetOrders", new[] { Seller_Nick, BTime.ToString("yyyy-MM-dd HH:mm:ss"), ETime.ToString("yyyy-MM-dd HH:mm:ss"), PageIndex.ToString(), PageSize.ToString(), SessionKey, timeStap });
            var bytes = _RDS.GetOrders(Seller_Nick, BTime, ETime, PageIndex, PageSize, SessionKey, timeStap, sign);
            var ds = ZipService.Decompress2DataSet(bytes);
            return ds;
        }

        /// <summary>
        /// 获取普通销售订单集合 -- 记录应用日志
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="BTime">开始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <returns>订单集合</returns>
        public DataSet GetOrdersLog(string Seller_Nick, DateTime BTime, DateTime ETime, int PageIndex, int PageSize, string SessionKey)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // Seven values are signed even though the proxy also receives ClientKey and SID.
            // GetRdsSign drops parameters with those names, so the constants never affect the
            // signature.
            var sign = GetRdsSign("GetOrdersLog", new[] { Seller_Nick, BTime.ToString("yyyy-MM-dd HH:mm:ss"), ETime.ToString("yyyy-MM-dd HH:mm:ss"), PageIndex.ToString(), PageSize.ToString(), SessionKey, timeStap });
            var bytes = _RDS.GetOrdersLog(Seller_Nick, BTime, ETime, PageIndex, PageSize, SessionKey, ClientKey, SID, timeStap, sign);
            var ds = ZipService.Decompress2DataSet(bytes);
            return ds;
        }
        #endregion 普通销售订单

        #region 采购单

        /// <summary>
        /// 获取采购订单总数
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="BTime">开始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <returns>订单总数</returns>
        public int GetPurchaseOrdersCount(string Seller_Nick, DateTime BTime, DateTime ETime)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetPurchaseOrdersCount", new[] { Seller_Nick, BTime.ToString("yyyy-MM-dd HH:mm:ss"), ETime.ToString("yyyy-MM-dd HH:mm:ss"), timeStap });
            return _RDS.GetPurchaseOrdersCount(Seller_Nick, BTime, ETime, timeStap, sign);
        }

        /// <summary>
        /// 通过交易ID获取采购单
        /// </summary>
        /// <param name="Tid">交易ID</param>
        /// <returns>采购单集合</returns>
        public DataSet GetPurchaseOrdersByTid(string Seller_Nick, string Tid)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // Tid stays a string for both the signature and the call, so it is signed verbatim
            // without any numeric formatting.
            var sign = GetRdsSign("GetPurchaseOrdersByTid", new[] { Seller_Nick, Tid, timeStap });
            var bytes = _RDS.GetPurchaseOrdersByTid(Seller_Nick, Tid, timeStap, sign);
            var data_set = ZipService.Decompress2DataSet(bytes);
            return data_set;
        }

        /// <summary>
        /// 通过交易ID获取进销存采购单
        /// </summary>
        /// <param name="Tid">交易ID</param>
        /// <returns>采购单集合</returns>
        public DataSet GetJinxiaoOrdersByTid(string Seller_Nick, string Tid)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetJinxiaoOrdersByTid", new[] { Seller_Nick, Tid, timeStap });
            var bytes = _RDS.GetJinxiaoOrdersByTid(Seller_Nick, Tid, timeStap, sign);
            var data_set = ZipService.Decompress2DataSet(bytes);
            return data_set;
        }

        /// <summary>
        /// 获取采购订单集合
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="BTime">开始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <returns>订单集合</returns>
        public DataSet GetPurchaseOrders(string Seller_Nick, DateTime BTime, DateTime ETime, int PageIndex, int PageSize)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetPurchaseOrders", new[] { Seller_Nick, BTime.ToString("yyyy-MM-dd HH:mm:ss"), ETime.ToString("yyyy-MM-dd HH:mm:ss"), PageIndex.ToString(), PageSize.ToString(), timeStap });
            var bytes = _RDS.GetPurchaseOrders(Seller_Nick, BTime, ETime, PageIndex, PageSize, timeStap, sign);
            var ds = ZipService.Decompress2DataSet(bytes);
            return ds;
        }

        /// <summary>
        /// 获取采购订单集合 --- 记录应用日志
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="BTime">开始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <returns>订单集合</returns>
        public DataSet GetPurchaseOrdersLog(string Seller_Nick, DateTime BTime, DateTime ETime, int PageIndex, int PageSize)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // Same exclusion as GetOrdersLog: six signed values for a call that also passes the
            // ClientKey and SID constants.
            var sign = GetRdsSign("GetPurchaseOrdersLog", new[] { Seller_Nick, BTime.ToString("yyyy-MM-dd HH:mm:ss"), ETime.ToString("yyyy-MM-dd HH:mm:ss"), PageIndex.ToString(), PageSize.ToString(), timeStap });
            var bytes = _RDS.GetPurchaseOrdersLog(Seller_Nick, BTime, ETime, PageIndex, PageSize, ClientKey, SID, timeStap, sign);
            var ds = ZipService.Decompress2DataSet(bytes);
            return ds;
        }

        #endregion

        #region 进销存订单
        /// <summary>
        /// 获取进销存订单总数
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="BTime">开始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <returns>订单总数</returns>
        public int GetJinxiaoOrdersCount(string Seller_Nick, DateTime BTime, DateTime ETime)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetJinxiaoOrdersCount", new[] { Seller_Nick, BTime.ToString("yyyy-MM-dd HH:mm:ss"), ETime.ToString("yyyy-MM-dd HH:mm:ss"), timeStap });
            return _RDS.GetJinxiaoOrdersCount(Seller_Nick, BTime, ETime, timeStap, sign);
        }

        /// <summary>
        /// 获取进销存订单集合 --- 记录应用日志
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="BTime">开始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <returns>订单集合</returns>
        public DataSet GetJinxiaoOrdersLog(string Seller_Nick, DateTime BTime, DateTime ETime, int PageIndex, int PageSize)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // Six signed values; ClientKey and SID are again sent to the proxy but filtered out of
            // the signature by name.
            var sign = GetRdsSign("GetJinxiaoOrdersLog", new[] { Seller_Nick, BTime.ToString("yyyy-MM-dd HH:mm:ss"), ETime.ToString("yyyy-MM-dd HH:mm:ss"), PageIndex.ToString(), PageSize.ToString(), timeStap });
            var bytes = _RDS.GetJinxiaoOrdersLog(Seller_Nick, BTime, ETime, PageIndex, PageSize, ClientKey, SID, timeStap, sign);
            var ds = ZipService.Decompress2DataSet(bytes);
            return ds;
        }
        #endregion 进销存订单

        #region 退款单

        /// <summary>
        /// 通过RefundId获取PC退款详情
        /// </summary>
        /// <param name="RefundId">退款Id</param>
        /// <returns>退款详情</returns>
        public string GetRefundById(string RefundId, string SessionKey)
        {
            // Reported as taobao.refund.get before signing. The raw string reply is returned
            // without any deserialization.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.refund.get");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetRefundById", new[] { RefundId, SessionKey, timeStap });
            return _RDS.GetRefundById(RefundId, SessionKey, timeStap, sign);
        }

        /// <summary>
        /// 获取PC退款详情
        /// </summary>
        /// <param name="Seller_Nick">卖家账号</param>
        /// <param name="RefundId">退款Id</param>
        /// <param name="sessionKey"></param>
        /// <returns>退款详情</returns>
        public DataSet GetRDSRefundById(string Seller_Nick, string RefundId, string sessionKey)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // RefundId enters the signature as the caller's original text, while the proxy
            // receives the number produced by ConvertService.ConvertToInt64.
            var sign = GetRdsSign("GetRDSRefundById", new[] { Seller_Nick, RefundId, sessionKey, timeStap });
            var bytes = _RDS.GetRDSRefundById(Seller_Nick, CommonExtend.ConvertService.ConvertToInt64(RefundId), sessionKey, timeStap, sign);
            var ds = ZipService.Decompress2DataSet(bytes);
            return ds;
        }

        /// <summary>
        /// 通过退款Id获取采购退款详情
        /// </summary>
        /// <param name="FxId">采购Id</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns>采购退款详情</returns>
        public string GetPurchaseRefundById(string FxId, string SessionKey)
        {
            // No platform API is reported for this lookup; it only signs, calls and returns the
            // raw string.
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetPurchaseRefundById", new[] { FxId, SessionKey, timeStap });
            return _RDS.GetPurchaseRefundById(FxId, SessionKey, timeStap, sign);
        }

        /// <summary>
        /// 获取评价信息
        /// </summary>
        /// <param name="RateType">评价类型</param>
        /// <param name="role">买卖家角色</param>
        /// <param name="BTime">起始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <returns></returns>
        public string GetTraderates(string RateType, string role, DateTime BTime, DateTime ETime, string SessionKey, int PageIndex, int PageSize)
        {
            // The signed values follow the proxy order: RateType, role, start, end, SessionKey,
            // PageIndex, PageSize, timestamp. The dates are cut to whole seconds in the signature.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.traderates.get");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetTraderates", new[] { RateType, role, BTime.ToString("yyyy-MM-dd HH:mm:ss"), ETime.ToString("yyyy-MM-dd HH:mm:ss"), SessionKey, PageIndex.ToString(), PageSize.ToString(), timeStap });
            return _RDS.GetTraderates(RateType, role, BTime, ETime, SessionKey, PageIndex, PageSize, timeStap, sign);
        }

        /// <summary>
        /// 通过交易ID获取普通退款订单
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="Tid">交易ID</param>
        /// <param name="SessionKey"></param>
        /// <returns>订单集合</returns>
        public DataSet GetOrdersByTid(string Seller_Nick, string Tid, string SessionKey)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetOrdersByTid", new[] { Seller_Nick, Tid, SessionKey, timeStap });
            var bytes = _RDS.GetOrdersByTid(Seller_Nick, Tid, SessionKey, timeStap, sign);
            var data_set = ZipService.Decompress2DataSet(bytes);
            return data_set;
        }
        #endregion

        #region 商品业务
        /// <summary>
        /// 获取商品总数
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <returns></returns>
        public int GetGoodsCount(string Seller_Nick)
        {
            // Smallest signed call: just the seller nick and the timestamp.
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetGoodsCount", new[] { Seller_Nick, timeStap });
            return _RDS.GetGoodsCount(Seller_Nick, timeStap, sign);
        }

        /// <summary>
        /// 获取商品集合
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="dtNumId">更新时间为NULL则全更新，获取num_id等于此批量列表的商品</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <returns>商品集合</returns>
        public DataSet GetGoods(string Seller_Nick, DataTable dtNumId, int PageIndex, int PageSize)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // dtNumId is left out of the signed values. GetRdsSign skips any parameter whose type
            // is not one of its five listed types, so a DataTable parameter takes no value slot
            // and the four values still line up.
            var sign = GetRdsSign("GetGoods", new[] { Seller_Nick, PageIndex.ToString(), PageSize.ToString(), timeStap });
            var bytes = _RDS.GetGoods(Seller_Nick, dtNumId, PageIndex, PageSize, timeStap, sign);
            var ds = ZipService.Decompress2DataSet(bytes);
            return ds;
        }

        /// <summary>
        /// 获取分销商品集合
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns>分销商品集合</returns>
        public string GetFXGoods(string Seller_Nick, int PageIndex, int PageSize, string SessionKey)
        {
            // Unlike GetFXGoodsAllFields, no platform API is reported before this call.
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetFXGoods", new[] { Seller_Nick, PageIndex.ToString(), PageSize.ToString(), SessionKey, timeStap });
            return _RDS.GetFXGoods(Seller_Nick, PageIndex, PageSize, SessionKey, timeStap, sign);
        }

        /// <summary>
        /// 获取分销商品集合（所有字段）
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns>分销商品集合</returns>
        public string GetFXGoodsAllFields(string Seller_Nick, int PageIndex, int PageSize, string SessionKey)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.fenxiao.products.get");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetFXGoodsAllFields", new[] { Seller_Nick, PageIndex.ToString(), PageSize.ToString(), SessionKey, timeStap });
            return _RDS.GetFXGoodsAllFields(Seller_Nick, PageIndex, PageSize, SessionKey, timeStap, sign);
        }

        /// <summary>
        /// 获取分销商品SKU
        /// </summary>
        /// <param name="ProductId">分销商品Id</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns>分销商品SKU</returns>
        public string GetFXGoodsSKU(string ProductId, string SessionKey)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.fenxiao.product.skus.get");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetFXGoodsSKU", new[] { ProductId, SessionKey, timeStap });
            return _RDS.GetFXGoodsSKU(ProductId, SessionKey, timeStap, sign);
        }

        /// <summary>
        /// 获取门店商品集合
        /// </summary>
        /// <param name="O2oCustomerID">门店Id</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns>门店商品集合</returns>
        public string GetO2oGoods(string O2oCustomerID, int PageIndex, int PageSize, string SessionKey)
        {
            // Reported as taobao.o2o.store.items.get. The store id is signed first, followed by
            // paging, session key and timestamp.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.o2o.store.items.get");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetO2oGoods", new[] { O2oCustomerID, PageIndex.ToString(), PageSize.ToString(), SessionKey, timeStap });
            return _RDS.GetO2oGoods(O2oCustomerID, PageIndex, PageSize, SessionKey, timeStap, sign);
        }

        /// <summary>
        /// 通过num_iid获取商品信息
        /// </summary>
        /// <param name="Num_iid">NumIId商品Id数组</param>
        /// <returns>商品集合</returns>
        public DataSet GetGoodsByNumIId(string Num_iid)
        {
            // The id list is a single string, signed and sent unchanged.
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetGoodsByNumIId", new[] { Num_iid, timeStap });
            var bytes = _RDS.GetGoodsByNumIId(Num_iid, timeStap, sign);
            var ds = ZipService.Decompress2DataSet(bytes);
            return ds;
        }

        /// <summary>
        /// 根据num_iid批量范围下架商品 --- 天猫 isvVersion >= 3.0 调用
        /// </summary>
        /// <param name="NumIid">NumIid数组</param>
        /// <param name="Quantity">现有数量</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns>返回结果</returns>
        public string ItemDelisting(string NumIid, int Quantity, string SessionKey)
        {
            // Reported as alibaba.item.operate.downshelf. Quantity is signed as its decimal text.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "alibaba.item.operate.downshelf");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("ItemDelisting", new[] { NumIid, Quantity.ToString(), SessionKey, timeStap });
            return _RDS.ItemDelisting(NumIid, Quantity, SessionKey, timeStap, sign);
        }

        #endregion

        #region 订单业务
        /// <summary>
        /// 订单批量在线订单号发货 --- 先获取订单 isvVersion == 2.0
        /// </summary>
        /// <param name="Tid">交易Id</param>
        /// <param name="CompanyCode">快递公司编码</param>
        /// <param name="TransportNo">快递单号</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <param name="IsFx">是否分销单</param>
        /// <returns>返回结果</returns>
        public string CodSend(string Tid, string CompanyCode, string TransportNo, string SessionKey, bool IsFx)
        {
            // The reported API name depends on IsFx: the distribution order API for true, the full
            // trade info API for false.
            if (IsFx)
            {
                Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.fenxiao.orders.get");
            }
            else
            {
                Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.trade.fullinfo.get");
            }
            
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // IsFx is signed as "True" or "False" from bool.ToString, while the proxy receives the
            // bool itself.
            var sign = GetRdsSign("CodSend", new[] { Tid, CompanyCode, TransportNo, SessionKey, IsFx.ToString(), timeStap });
            return _RDS.CodSend(Tid, CompanyCode, TransportNo, SessionKey, IsFx, timeStap, sign);
        }

        /// <summary>
        /// 奇门订单 物流订单号发货 isvVersion >= 3.0 调用
        /// </summary>
        /// <param name="Tid">交易Id</param>
        /// <param name="CompanyCode">发货物流公司编码</param>
        /// <param name="TransportNo">运单号</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <param name="IsFx">是否分销子订单</param>
        /// <param name="Feature">订单发货处理特征码，格式ss:xx:yy</param>
        /// <returns>返回结果</returns>
        public string OfflineSendQm(string Tid, string CompanyCode, string TransportNo, string SessionKey, bool IsFx, string Feature)
        {
            // The same API name is reported by OfflineSendSubQm and LogisticsOfflineSend; only the
            // RDS action differs between them.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "alibaba.ascp.logistics.offline.send");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // Feature is signed after IsFx and before the timestamp, matching the order of the
            // proxy call.
            var sign = GetRdsSign("OfflineSendQm", new[] { Tid, CompanyCode, TransportNo, SessionKey, IsFx.ToString(), Feature, timeStap });
            return _RDS.OfflineSendQm(Tid, CompanyCode, TransportNo, SessionKey, IsFx, Feature, timeStap, sign);
        }

        /// <summary>
        /// 订单批量部分发货 --- 天猫 isvVersion >= 3.0 调用
        /// </summary>
        /// <param name="tid">交易Id</param>
        /// <param name="sub_tid">子订单Id</param>
        /// <param name="is_split">是否拆单发货</param>
        /// <param name="company_code">发货物流公司编码</param>
        /// <param name="out_sid">运单号</param>
        /// <param name="session">SessionKey</param>
        /// <param name="feature">订单发货处理特征码，格式ss:xx:yy</param>
        /// <returns>返回结果</returns>
        public string OfflineSendSubQm(long tid, string sub_tid, int is_split,
            string company_code, string out_sid, string session, string feature)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "alibaba.ascp.logistics.offline.send");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // tid and is_split are signed as decimal text, so tid 123 with is_split 1 contributes
            // "123" and "1".
            var sign = GetRdsSign("OfflineSendSubQm", new[] {
                tid.ToString(), sub_tid, is_split.ToString(), company_code,
                out_sid, session,feature, timeStap
            });
            return _RDS.OfflineSendSubQm(tid, sub_tid, is_split, company_code, out_sid, session, feature, timeStap, sign);
        }


        /// <summary>
        /// 订单批量发货-支持没有交易的单子发货 tmall.logistics.offline.send isvVersion >= 3.0
        /// </summary>
        /// <returns></returns>
        public ResultString LogisticsOfflineSend(
            string tid,
            DataTable dtConsignPkgs,
            string sub_tid,
            string feature,
            string senderId,
            string cancelId,
            string sessionKey)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "alibaba.ascp.logistics.offline.send");
            // dtConsignPkgs travels inside the JSON payload, so Converter serializes the
            // DataTable. Typed calls behave differently, because GetRdsSign skips DataTable
            // parameters.
            return GetResultString("OrderDelivery.LogisticsOfflineSend", new { tid, dtConsignPkgs, sub_tid, feature, senderId, cancelId, sessionKey });
        }

        /// <summary>
        /// 获取卖家信息（买家地址）
        /// </summary>
        /// <param name="fields">需要返回的字段</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns>卖家信息（买家地址）</returns>
        public string GetUserSeller(string fields, string SessionKey)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.user.seller.get");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetUserSeller", new[] { fields, SessionKey, timeStap });
            return _RDS.GetUserSeller(fields, SessionKey, timeStap, sign);
        }

        /// <summary>
        /// 创建二维码
        /// </summary>
        /// <param name="type">二维码类型	</param>
        /// <param name="content">二维码内容</param>
        /// <param name="name">名称</param>
        /// <param name="style">样式</param>
        /// <param name="channel_name">渠道名称</param>
        /// <param name="size">方形二维码的大小，取值范围是大于长宽，小于或等于540像素</param>
        /// <param name="logo">二维码正中间的尺寸比较大的商品主图URL。图片大小尽量不要超过100*100</param>
        /// <returns>二维码图片URL</returns>
        public string GetQrcode(string type, string content, string name, string style, string channel_name, int size, string logo)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.ma.qrcode.common.create");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // size is signed as decimal text; its documented pixel limit is not checked in this
            // class.
            var sign = GetRdsSign("GetQrcode", new[] { type, content, name, style, channel_name, size.ToString(), logo, timeStap });
            return _RDS.GetQrcode(type, content, name, style, channel_name, size, logo, timeStap, sign);
        }
        #endregion

        #region 退款业务
        /// <summary>
        /// 同意网车平台要求卖家退货（天猫）
        /// </summary>
        /// <param name="code">退款编号</param>
        /// <param name="refund_infos">同意退款的refund_id和price的json</param>
        /// <param name="sessionKey">SessionKey</param>
        /// <returns></returns>
        public string RpRefundsAgree(string code, string refund_infos, string sessionKey)
        {
            // refund_infos is a prebuilt JSON string, signed and sent verbatim, so its exact
            // formatting is part of the signature.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.rp.refunds.agree");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("RpRefundsAgree", new[] { code, refund_infos, sessionKey, timeStap });
            return _RDS.RpRefundsAgree(code, refund_infos, sessionKey, timeStap, sign);
        }

        /// <summary>
        /// 卖家同意买家退货（天猫国际）
        /// </summary>
        /// <param name="refund_id">退款编号</param>
        /// <param name="name">收货人姓名</param>
        /// <param name="address">退货地址</param>
        /// <param name="post">收货人邮编</param>
        /// <param name="tel">座机固定电话</param>
        /// <param name="mobile">手机号码</param>
        /// <param name="remark">备注</param>
        /// <param name="refund_phase">退款阶段</param>
        /// <param name="refund_version">退款版本号</param>
        /// <param name="seller_address_id">备用地址ID</param>
        /// <param name="sessionKey">SessionKey</param>
        /// <returns></returns>
        public string RpRefundsGoodsAgree(string refund_id, string name, string address, string post, string tel, string mobile, string remark,
            string refund_phase, string refund_version, string seller_address_id, string sessionKey)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.rp.returngoods.agree");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // Twelve values in proxy order. A null string still takes its slot in the dictionary,
            // which keeps the later values aligned with their parameter names.
            var sign = GetRdsSign("RpRefundsGoodsAgree", new[] { refund_id, name, address, post, tel, mobile, remark, refund_phase, refund_version, seller_address_id, sessionKey, timeStap });
            return _RDS.RpRefundsGoodsAgree(refund_id, name, address, post, tel, mobile, remark, refund_phase, refund_version, seller_address_id, sessionKey, timeStap, sign);
        }
        /// <summary>
        /// 获取退款单总数
        /// </summary>
        /// <param name="Seller_Nick">卖家账号</param>
        /// <param name="BTime">开始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <param name="status">退款状态</param>
        /// <returns></returns>
        public int GetRDSRefundCount(string Seller_Nick, DateTime BTime, DateTime ETime, string status)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // status is signed after the two dates and before the timestamp.
            var sign = GetRdsSign("GetRDSRefundCount", new[] { Seller_Nick, BTime.ToString("yyyy-MM-dd HH:mm:ss"), ETime.ToString("yyyy-MM-dd HH:mm:ss"), status, timeStap });
            return _RDS.GetRDSRefundCount(Seller_Nick, BTime, ETime, status, timeStap, sign);
        }
        /// <summary>
        /// 获取退款单集合
        /// </summary>
        /// <param name="Seller_Nick">卖家账号</param>
        /// <param name="BTime">开始时间</param>
        /// <param name="ETime">结束时间</param>
        /// <param name="PageIndex">页码</param>
        /// <param name="PageSize">每页数量</param>
        /// <param name="status">退款状态</param>
        /// <param name="sessionKey"></param>
        /// <returns></returns>
        public DataSet GetRDSRefund(string Seller_Nick, DateTime BTime, DateTime ETime, int PageIndex, int PageSize, string status, string sessionKey)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("GetRDSRefund", new[] { Seller_Nick, BTime.ToString("yyyy-MM-dd HH:mm:ss"), ETime.ToString("yyyy-MM-dd HH:mm:ss"), PageIndex.ToString(), PageSize.ToString(), status, sessionKey, timeStap });
            // Sends the same values that were signed, in the same order, and then decompresses the
            // returned page.
            var bytes = _RDS.GetRDSRefund(Seller_Nick, BTime, ETime, PageIndex, PageSize, status, sessionKey, timeStap, sign);
            var ds = ZipService.Decompress2DataSet(bytes);
            return ds;
        }
        #endregion

        #region 库存业务

        /// <summary>
        /// 批量范围上架商品 --- 天猫 isvVersion >= 3.0 调用
        /// </summary>
        /// <param name="NumIid">NumIid数组</param>
        /// <param name="Quantity">更新商品数量</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns>返回结果</returns>
        public string ItemListing(string NumIid, int Quantity, string SessionKey)
        {
            // Listing counterpart of ItemDelisting, with the same signing layout and a different
            // reported API.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "alibaba.item.operate.upshelf");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("ItemListing", new[] { NumIid, Quantity.ToString(), SessionKey, timeStap });
            return _RDS.ItemListing(NumIid, Quantity, SessionKey, timeStap, sign);
        }

        /// <summary>
        /// 更新分销子货品库存，支持按增量或绝对值修改
        /// </summary>
        /// <param name="ProductId">商品ID</param>
        /// <param name="Properties">要修改的sku属性组合</param>
        /// <param name="Quantity">库存数量</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns></returns>
        public string UpdateFXSkuStock(string ProductId, string Properties, int Quantity, string SessionKey)
        {
            // Typed variant of UpdateFXSkuStockWithResult. It reports the same API but returns the
            // proxy's raw string instead of a deserialized ResultString.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.fenxiao.product.sku.update");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("UpdateFXSkuStock", new[] { ProductId, Properties, Quantity.ToString(), SessionKey, timeStap });
            return _RDS.UpdateFXSkuStock(ProductId, Properties, Quantity, SessionKey, timeStap, sign);
        }

        /// <summary>
        /// 更新库存一批SKU库存，支持按增量或绝对值修改
        /// </summary>
        /// <param name="NumIid">商品ID</param>
        /// <param name="SkuId">产品信息ID</param>
        /// <param name="Quantity">库存数量</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns></returns>
        public string UpdateSkuStock(string NumIid, string SkuId, int Quantity, string SessionKey)
        {
            // Typed variant of UpdateSkuStockWithResult, reported under the same
            // taobao.item.quantity.update name.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.item.quantity.update");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            var sign = GetRdsSign("UpdateSkuStock", new[] { NumIid, SkuId, Quantity.ToString(), SessionKey, timeStap });
            return _RDS.UpdateSkuStock(NumIid, SkuId, Quantity, SessionKey, timeStap, sign);
        }

        /// <summary>
        /// 添加或更新单店商品线下库存。
        /// </summary>
        /// <param name="O2oCustomerId">线下ID</param>
        /// <param name="ItemId">商品ID</param>
        /// <param name="SkuId">产品信息ID</param>
        /// <param name="Inventory">要设置的库存数量。</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns></returns>
        public string UpdateO2oSkuStock(string O2oCustomerId, string ItemId, string SkuId, int Inventory, string SessionKey)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "taobao.o2o.inventory.update");
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // Inventory is signed as decimal text between SkuId and SessionKey.
            var sign = GetRdsSign("UpdateO2oSkuStock", new[] { O2oCustomerId, ItemId, SkuId, Inventory.ToString(), SessionKey, timeStap });
            return _RDS.UpdateO2oSkuStock(O2oCustomerId, ItemId, SkuId, Inventory, SessionKey, timeStap, sign);
        }
        #endregion

        #region 应用日志
        /// <summary>
        /// 写登录日志
        /// </summary>
        /// <param name="Seller_Nick">卖家昵称</param>
        /// <param name="ClientKey">应用Key</param>
        /// <param name="SID">应用实例子ID</param>
        /// <param name="isLogin">是否为登陆</param>
        public bool WriteLoginLog(string Seller_Nick, string ClientKey, string SID, bool isLogin)
        {
            var timeStap = CommonExtend.Utils.DateTimeNowString();
            // Only Seller_Nick, isLogin and the timestamp are signed. The ClientKey and SID
            // arguments, which shadow the class constants, are still sent but are dropped from the
            // signature by name.
            var sign = GetRdsSign("WriteLoginLog", new[] { Seller_Nick, isLogin.ToString(), timeStap });
            return _RDS.WriteLoginLog(Seller_Nick, ClientKey, SID, isLogin, timeStap, sign);
        }
        #endregion

        #region 换货业务
        /// <summary>
        /// 获取换货单的结合
        /// </summary>
        /// <param name="start_gmt_modified_time">修改时间起</param>
        /// <param name="end_gmt_modifed_time">修改时间止</param>
        /// <param name="logistic_no">换货单物流单号</param>
        /// <param name="buyer_nick">买家昵称</param>
        /// <param name="start_created_time">创建时间起</param>
        /// <param name="end_created_time">创建时间止</param>
        /// <param name="page_size">每页数量</param>
        /// <param name="page_no">页码</param>
        /// <param name="dispute_status_array">WAIT_SELLER_AGREE(0, "买家已经申请退换货，等待卖家同意"), SELLER_REFUSE_BUYER(1, "卖家拒绝退换货, 此时买家可以再次发起售后申请"), WAIT_BUYER_RETURN_GOODS(2, "卖家已同意退换货, 等待买家退货"), WAIT_SELLER_CONFIRM_GOODS(3, "网车已经收到买家退货, 等待卖家确认收货"), SELLER_SEND_GOODS(4, "卖家已经重新发货"), SUCCESS(5, "售后成功"), CLOSED(6, "售后关闭"), WAIT_SELLER_SEND_GOODS(7, "换货成功需要卖家重新发货"), WAIT_BUYER_CONFIRM_GOODS(8, "等待买家确认收货"),
        /// <param name="buyer_id">买家ID</param>
        /// <param name="refund_id_array">退款编号集合</param>
        /// <param name="biz_order_id">子订单ID</param>
        /// <param name="fields"></param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns>换货单的数据集合的json</returns>
        public ResultString ExchangeReceiveGet(DateTime start_gmt_modified_time, DateTime end_gmt_modifed_time, int page_size,
            int page_no, string logistic_no, string buyer_nick, DateTime? start_created_time, DateTime? end_created_time, string dispute_status_array,
            long? buyer_id, string refund_id_array, long? biz_order_id, string fields, string SessionKey)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "tmall.exchange.receive.get");
            // The explicit name = value pairs only copy the parameters, so every JSON key equals
            // its parameter name. The nullable times and ids are serialized by Converter as they
            // stand.
            return GetResultString("Exchange.ReceiveGet", new
            {
                end_gmt_modifed_time = end_gmt_modifed_time, start_gmt_modified_time = start_gmt_modified_time
                , logistic_no, buyer_nick, start_created_time, end_created_time, page_size, page_no, dispute_status_array, 
                buyer_id, refund_id_array, biz_order_id, fields,SessionKey
            });
        }

        /// <summary>
        /// 获取换货单明细
        /// </summary>
        /// <param name="dispute_id">换货单编号</param>
        /// <param name="fields">需要返回的字段</param>
        /// <param name="SessionKey">SessionKey</param>
        /// <returns>换货单json</returns>
        public ResultString ExchangeInfoGet(long? dispute_id, string fields, string SessionKey)
        {
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "tmall.exchange.get");
            return GetResultString("Exchange.ExchangeGet", new { dispute_id, fields, SessionKey });
        }

        /// <summary>
        /// 换货单发货
        /// </summary>
        /// <param name="dispute_id">换货单编号</param>
        /// <param name="logistics_no">发货单编号</param>
        /// <param name="logistics_type">物流公司编码</param>
        /// <param name="logistics_company_name">物流公司名称</param>
        /// <param name="fields">需要返回的字段</param>
        /// <param name="sessionKey">SessionKey</param>
        /// <returns>json</returns>
        public ResultString ExchangeConsigngoods
            (long dispute_id, string logistics_no, long logistics_type, string logistics_company_name, string fields, string sessionKey)
        {
            // logistics_type is a numeric code and logistics_company_name is text. Both go in the
            // payload alongside a lowercase sessionKey key.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "tmall.exchange.consigngoods");
            return GetResultString("Exchange.Consigngoods", new
            {
                dispute_id, logistics_no, logistics_type, logistics_company_name, fields, sessionKey
            });
        }

        /// <summary>
        /// 卖家确认发货
        /// </summary>
        /// <param name="dispute_id">换货单编号</param>
        /// <param name="logistics_no">发货单编号</param>
        /// <param name="logistics_type">物流公司编码</param>
        /// <param name="logistics_company_name">物流公司名称</param>
        /// <param name="fields">需要返回的字段</param>
        /// <param name="sessionKey">SessionKey</param>
        /// <returns></returns>
        public ResultString ExchangeConfirmConsign
            (long dispute_id, string logistics_no, long logistics_type, string logistics_company_name, string fields, string sessionKey)
        {
            // Same payload shape as ExchangeConsigngoods, but sent to Exchange.ConfirmConsign and
            // reported as tmall.exchange.confirm.consign.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "tmall.exchange.confirm.consign");
            return GetResultString("Exchange.ConfirmConsign", new
            {
                dispute_id, logistics_no, logistics_type, logistics_company_name, fields, sessionKey
            });
        }
        #endregion
        #endregion

        #region 公共静态方法

        /// <summary>
        /// 通过actionName和合规参数值 返回sign
        /// </summary>
        /// <param name="actionName">值为RegentRDSService上的方法名，该方法必然满足方法有带签请求过滤器</param>
        /// <param name="values">传入的参数 务必参数在反射出来的合规参数列表中按照从右到左的顺序</param>
        /// <returns></returns>
        public static string GetRdsSign(string actionName, params string[] values)
        {
            var sign = "";
            // Looks up the method by name only. An overloaded name makes GetMethod throw
            // AmbiguousMatchException, and an unknown name returns null, which is handled next.
            var actionMethodInfo = typeof(RegentRDSService).GetMethod(actionName);
            if (actionMethodInfo == null)
            {
                throw new Exception(string.Format("RegentRDSService.{0}不存在", actionName));
            }
            // A parameter takes part only if its Type.Name is one of these. Nullable types (named
            // Nullable`1), byte[] and DataTable parameters are therefore skipped and consume no
            // value.
            var typeNames = new List<string> { "String", "Int32", "Int64", "DateTime", "Boolean" };
            // Compared after ToUpper, so sign, Sign and SIGN are all excluded alike.
            var filterColName = new List<string> { "SIGN", "CLIENTKEY", "SID" };
            var parameters = actionMethodInfo.GetParameters();
            IDictionary<string, string> lp = new Dictionary<string, string>();
            // count indexes values and advances only on a kept parameter. values must therefore
            // list exactly the kept parameters, in declaration order.
            var count = 0;
            foreach (var item in parameters)
            {
                if (!typeNames.Exists(m => m == item.ParameterType.Name))
                {
                    continue;
                }

                var upper = item.Name.ToUpper();
                if (filterColName.Exists(m => m == upper))
                {
                    continue;
                }
                // Passing fewer values than there are kept parameters throws
                // IndexOutOfRangeException, and extra trailing values are ignored. For a method
                // with three string parameters and a trailing sign, values[0] to values[2] fill
                // the dictionary and sign stays out.
                lp.Add(item.Name, values[count]);
                count++;
            }
            // The map from parameter name to value text is signed by TopUtils.SignTopRequest with
            // MD5 and the class secret.
            sign = TopUtils.SignTopRequest(lp, _signSecret, "md5");
            return sign;
        }
        #endregion
    }
}
