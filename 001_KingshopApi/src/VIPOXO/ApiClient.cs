/*
 * Wraps a set of Vipshop open-platform service calls for one customer account, using the
 * platform's Osp SDK. The constructor checks the account's authorization, stores the account, and
 * configures one SDK invocation context with key, secret, token, endpoint and connect timeout.
 * Each public method then sets the key, secret and token on that context again and calls
 * Tool.CallApiSuccess with the seller number, platform label and remote method name. It then
 * builds a new service client and forwards its arguments unchanged. No method catches exceptions,
 * so failures from the check, the helper or the remote call reach the caller.
 */
using com.vip.vop.omni.logistics;
using System.Collections.Generic;
using vipapis.delivery;
using vipapis.finance;
using vipapis.inventory;
using vipapis.order;
using Kingshop.Entity;
using com.vip.vop.omni.inventory;

namespace Kingshop.Api.VIPOXO
{
    /// <summary>
    /// 唯品会API
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// The reference is fixed at construction, but AppKey, AppSecret and SessionKey are read
        /// again on every call, so later changes to those properties on the same object are used by
        /// the next request.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Context taken from the SDK factory; its URL and timeout are set once in the constructor
        /// and never touched again, while the credentials are set again before every call.
        /// </summary>
        private Osp.Sdk.Context.InvocationContext instance;
        /// <summary>
        /// Label passed as the platform name to every Tool.CallApiSuccess call in this class.
        /// </summary>
        private readonly string _platformName = "唯品会OXO";

        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            // Runs before anything is stored, with the customer ID, the session-key expiry and the
            // constant 1; if it throws, no client is created and no context is configured.
            Torvoza.Kingshop.Commons.Common.ThrowIsAuthorizationExpired(ksCustomerEx.KSCustomer_ID, ksCustomerEx.SessionKeyOverdue, 1);
            _ksCustomerEx = ksCustomerEx;
            instance = Osp.Sdk.Context.Factory.GetInstance();
            #region 初始化公共参数
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            // Endpoint and connect timeout are set only here; 15 * 1000 gives 15000.
            instance.SetAppURL("https://vop.vipapis.com/");
            instance.SetConnectTimeOut(15 * 1000);
            #endregion
        }
        /// <summary>
        /// 获取sku信息
        /// </summary>
        /// <param name="Skucri"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        public GetScheduleSkuListResult GetSkuList(GetScheduleSkuListCriteria Skucri, int? page, int? limit)
        {
            #region 初始化API参数
            // Credentials are written immediately before the request, so it uses the values
            // currently on _ksCustomerEx; the same three lines open every method below.
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            #endregion
            InventoryServiceHelper.InventoryServiceClient client = new InventoryServiceHelper.InventoryServiceClient();
            // The helper is called before the request is sent, so it runs even when getSkuList
            // then throws; the last argument is the remote method name.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.inventory.InventoryService.getSkuList");
            // page and limit are nullable and passed through as given, including null.
            var result = client.getSkuList(Skucri, page, limit);
            return result;
        }
        public void UpdateStoreInventory(InventoryUpdateRequest request)
        {
            #region 初始化API参数
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);

            #endregion
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vip.vop.omni.inventory.OmniInventoryService.updateStoreInventory");
            // There is no return value, so success is only the absence of an exception from
            // updateStoreInventory.
            vip.vop.omni.inventory.OmniInventoryServiceHelper.OmniInventoryServiceClient client = new vip.vop.omni.inventory.OmniInventoryServiceHelper.OmniInventoryServiceClient();
            client.updateStoreInventory(request);
        }

        /// <summary>
        /// 获取库存占用订单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public OccupiedOrderResponse GetInventoryOccupiedOrders(InventoryOccupiedOrdersRequest request)
        {
            #region 初始化API参数
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            #endregion
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.order.OmniOrderService.getInventoryOccupiedOrders");
            // A fresh service client is built on each call; no client is kept between methods.
            vipapis.order.OmniOrderServiceHelper.OmniOrderServiceClient client = new vipapis.order.OmniOrderServiceHelper.OmniOrderServiceClient();
            var result = client.getInventoryOccupiedOrders(request);
            return result;
        }

        /// <summary>
        /// 获取订单财务数据
        /// </summary>
        /// <param name="vendor_id"></param>
        /// <param name="order_ids"></param>
        /// <returns></returns>
        public GetOrderFinancialDataResponse GetOrderFinancialData(int vendor_id, List<string> order_ids)
        {
            #region 初始化API参数
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            #endregion
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.finance.FastService.getOrderFinancialData");
            FastServiceHelper.FastServiceClient client = new FastServiceHelper.FastServiceClient();
            // vendor_id is an int here and in getOrderInvoice, but a long in ResponseOrderStore,
            // ConfirmStoreDelivery and GetOrderReturnList, so callers must match each signature.
            var result = client.getOrderFinancialData(vendor_id, order_ids);
            return result;
        }

        /// <summary>
        /// 订单门店响应
        /// </summary>
        public void ResponseOrderStore(long vendor_id, string order_id, string store_sn)
        {
            #region 初始化API参数
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            #endregion
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.order.OmniOrderService.responseOrderStore");
            vipapis.order.OmniOrderServiceHelper.OmniOrderServiceClient client = new vipapis.order.OmniOrderServiceHelper.OmniOrderServiceClient();
            // This sends the same vendor, order and store triple that ConfirmStoreDelivery sends,
            // which adds a package number and an optional time estimate.
            client.responseOrderStore(vendor_id, order_id, store_sn);
        }

        /// <summary>
        /// 确认门店发货
        /// </summary>
        public void ConfirmStoreDelivery(long vendor_id, string order_id, string store_sn, string package_no, long? estimate_delivery_time)
        {
            #region 初始化API参数
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            #endregion
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.order.OmniOrderService.confirmStoreDelivery");
            vipapis.order.OmniOrderServiceHelper.OmniOrderServiceClient client = new vipapis.order.OmniOrderServiceHelper.OmniOrderServiceClient();
            // estimate_delivery_time is nullable and is forwarded without conversion; null is
            // passed on as null.
            client.confirmStoreDelivery(vendor_id, order_id, store_sn, package_no, estimate_delivery_time);
        }

        /// <summary>
        /// 获取订单取消单列表
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public CancelledOrdersResponse GetInventoryCancelledOrders(InventoryCancelledOrdersRequest request)
        {
            #region 初始化API参数
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            #endregion
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.order.OmniOrderService.getInventoryCancelledOrders");
            vipapis.order.OmniOrderServiceHelper.OmniOrderServiceClient client = new vipapis.order.OmniOrderServiceHelper.OmniOrderServiceClient();
            var result = client.getInventoryCancelledOrders(request);
            return result;
        }

        /// <summary>
        /// 查询物流信息
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public LogisticsTrackResponse GetOrderLogisticsTrack(LogisticsTrackRequest request)
        {
            #region 初始化API参数
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            #endregion
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "com.vip.vop.omni.logistics.OmniLogisticsService.getOrderLogisticsTrack");
            // Uses the logistics service from com.vip.vop.omni.logistics rather than a vipapis
            // namespace; the short OmniLogisticsServiceHelper name after new resolves through the
            // using directive at the top.
            com.vip.vop.omni.logistics.OmniLogisticsServiceHelper.OmniLogisticsServiceClient client = new OmniLogisticsServiceHelper.OmniLogisticsServiceClient();
            var result = client.getOrderLogisticsTrack(request);
            return result;
        }

        /// <summary>
        /// 代配送退货单
        /// </summary>
        public OrderReturnResponse GetOrderReturnList(string st_time, string et_time, long vendor_id, string order_id, int? return_type, int? page, int? limit)
        {
            #region 初始化API参数
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            #endregion
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.delivery.DvdDeliveryService.getOrderReturnList");
            DvdDeliveryServiceHelper.DvdDeliveryServiceClient client = new DvdDeliveryServiceHelper.DvdDeliveryServiceClient();
            // The time bounds are strings forwarded unparsed, so their format is whatever the
            // remote service accepts; return_type, page and limit may each be null.
            var result = client.getOrderReturnList(st_time, et_time, vendor_id, order_id, return_type, page, limit);
            return result;
        }

        /// <summary>
        /// 退货单详情
        /// </summary>
        public OrderReturnDetailResponse GetOrderReturnDetails(ReturnOrderDetailsRequest request)
        {
            #region 初始化API参数
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            #endregion
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.delivery.DvdDeliveryService.getOrderReturnDetails");
            DvdDeliveryServiceHelper.DvdDeliveryServiceClient client = new DvdDeliveryServiceHelper.DvdDeliveryServiceClient();
            // Uses the same delivery client type as GetOrderReturnList and ConfirmReturnResult,
            // each built fresh.
            var result = client.getOrderReturnDetails(request);
            return result;
        }

        /// <summary>
        /// 退货入库确认
        /// </summary>
        public void ConfirmReturnResult(ConfirmReturnResultRequest request)
        {
            #region 初始化API参数
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);

            #endregion
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.delivery.confirmReturnResult");
            DvdDeliveryServiceHelper.DvdDeliveryServiceClient client = new DvdDeliveryServiceHelper.DvdDeliveryServiceClient();
            // There is no result, so completion is signalled only by the absence of an exception.
            client.confirmReturnResult(request);
        }

        /// <summary>
        /// 获取开票信息
        /// </summary>
        public OrderInvoiceQueryResp getOrderInvoice(int vendor_id, List<string> orders)
        {
            #region 初始化API参数

            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            #endregion
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.order.OmniOrderService.getOrderInvoice");
            OmniOrderServiceHelper.OmniOrderServiceClient client = new OmniOrderServiceHelper.OmniOrderServiceClient();
            // The response is returned directly; orders is forwarded as given, so a null or empty
            // list reaches the remote call unchanged.
            return client.getOrderInvoice(vendor_id, orders);
        }
    }
}
