/*
 * Wraps one customer's access to the Vipshop open platform. The constructor checks that the
 * customer's authorization has not expired and points a separate VipshopService web service at the
 * "VipServiceUri" system option. It also configures an OSP SDK invocation context with the
 * customer's key, secret, session key and endpoint. Each public method writes those credentials to
 * the context again, records the call through Tool.CallApiSuccess (except the obsolete ship
 * overload), and sends one request through a newly built SDK service client, returning its
 * response unchanged. The two GetDeliveryOrders overloads first also send a download request
 * through the web service.
 */
using System;
using Kingshop.Dal;
using Kingshop.Entity;
using Osp.Sdk.Api;
using Osp.Sdk.Context;
using System.Collections.Generic;
using Kingshop.Api.WSVipshop;
using Torvoza.Kingshop.Commons;
using vipapis.jitx;

namespace Kingshop.Api.VIP
{
    public class ApiClient
    {
        /// <summary>
        /// Source of the app key, secret, session key, seller number, market id and platform id
        /// read by the calls; set once in the constructor.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Platform label passed to Tool.CallApiSuccess with each recorded call.
        /// </summary>
        private readonly string _platformName="唯品会";
        /// <summary>
        /// SDK context configured in the constructor; each method refreshes its credentials, while
        /// the endpoint and connect timeout stay as the constructor left them.
        /// </summary>
        private Osp.Sdk.Context.InvocationContext instance;
        /// <summary>
        /// Web service whose Url comes from the "VipServiceUri" option; only the two
        /// GetDeliveryOrders overloads use it.
        /// </summary>
        private readonly VipshopService _vipshopService;

        /// <summary>
        /// Throws, so no client is created, when the authorization check fails, when the service
        /// address option is empty, or when the web service cannot be created; the authorization
        /// check runs before any option is read.
        /// </summary>
        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            Common.ThrowIsAuthorizationExpired(ksCustomerEx.KSCustomer_ID, ksCustomerEx.SessionKeyOverdue, 1.0);

            string serviceUri = new KS2_Options().GetOptionsData("VipServiceUri");
            if (string.IsNullOrEmpty(serviceUri))
            {
                throw new Exception("无法创建唯品会API实例，未在系统选项中设置唯品会服务地址！");
            }
            try
            {
                _vipshopService = new VipshopService();
                _vipshopService.Url = serviceUri;
            }
            catch (Exception ex)
            {
                // The caught exception is not kept as an inner exception; only its message is
                // appended to the new text.
                throw new Exception("无法创建唯品会API实例，在创建唯品会服务的实例时发生异常：" + ex.Message);
            }



            string apiUrl= "";
            _ksCustomerEx = ksCustomerEx;
            // The context comes from the SDK factory rather than being created here, and the
            // service clients built in the methods below are constructed without being handed it.
            instance = Osp.Sdk.Context.Factory.GetInstance();
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);


            apiUrl = new KS2_Customer().GetApiUrlForPlatformID(_ksCustomerEx.PlatformID);
            // The hard-coded VOP address is the default; a non-blank URL configured for the
            // customer's platform ID replaces it, while an empty or whitespace one keeps the
            // default.
            instance.SetAppURL("https://vop.vipapis.com/");
            if (!string.IsNullOrWhiteSpace(apiUrl))
            {
                instance.SetAppURL(apiUrl);
            }
            instance.SetConnectTimeOut(15000);
        }

        /// <summary>
        /// 调用唯品会SDK
        /// </summary>
        /// <returns></returns>
        public vipapis.jitx.MutilWarehousingOrderResponse GetDeliveryOrders(vipapis.jitx.MutilWarehousingOrderRequest request, WSVipshop.DownloadOccupiedOrdersRequest vipRequest)
        {
            // Credentials are re-applied before the request so the context holds this customer's
            // values at call time, whatever was set on it since the constructor ran; every public
            // method starts this way.
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);

            // The web service download runs first and its result is discarded; if it throws, the
            // SDK request below is never sent and no call is recorded.
            _vipshopService.DownloadInventoryOccupiedOrders(vipRequest);

            // The call is recorded before the request is sent, so it is counted even when
            // getDeliveryOrdersForMutiSys then throws; the other methods follow the same order.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.jitx.JitXService.getDeliveryOrdersForMutiSys");
            return new JitXServiceHelper.JitXServiceClient().getDeliveryOrdersForMutiSys(request);
        }

        /// <summary>
        /// 调用唯品会SDK
        /// </summary>
        /// <returns></returns>
        public vipapis.jitx.GetDeliveryOrdersResponse GetDeliveryOrders(vipapis.jitx.GetDeliveryOrdersRequest request, WSVipshop.DownloadOccupiedOrdersRequest vipRequest)
        {
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);

            // Same sequence as the multi-warehouse overload: web service download, then the
            // record, then the getDeliveryOrders request.
            _vipshopService.DownloadInventoryOccupiedOrders(vipRequest);

            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.jitx.JitXService.getDeliveryOrders");
            return new JitXServiceHelper.JitXServiceClient().getDeliveryOrders(request);
        }

        /// <summary>
        /// 调用唯品会SDK 获取流转中工作流
        /// </summary>
        /// <returns></returns>
        public vipapis.jitx.GetChangeWarehouseWorkflowResp GetJitXChangeWarehouseWorkflow(vipapis.jitx.GetChangeWarehouseWorkflowReq request)
        {
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);

            // No web service step here; only the credentials, the record and the SDK request.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.jitx.JitXService.getChangeWarehouseWorkflows");
            return new JitXServiceHelper.JitXServiceClient().getChangeWarehouseWorkflows(request);
        }

        /// <summary>
        /// 唯品会反馈备货结果回传
        /// </summary>
        /// <returns></returns>
        public List<FeedbackDeliveryResultResponse> FeedbackJITXWaitResult(FeedbackDeliveryResultRequest request)
        {
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);

            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.jitx.JitXService.feedbackDeliveryResult");
            // feedbackDeliveryResult returns a list of responses, handed back as it is.
            return new JitXServiceHelper.JitXServiceClient().feedbackDeliveryResult(request);
        }

        /// <summary>
        /// 查询订单信息
        /// </summary>
        /// <returns></returns>
        public com.vip.vis.order.jit.service.JitXOrderInfo.JitXOrdersResp GetOrders(com.vip.vis.order.jit.service.JitXOrderInfo.GetJitXOrdersParam request)
        {
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "com.vip.vis.order.jit.service.JitXOrderInfo.JitXOrderInfoService.getJitXOrders");
            // Goes to JitXOrderInfoService rather than JitXService; the two GetOrders overloads
            // are told apart only by their parameter type.
            return new com.vip.vis.order.jit.service.JitXOrderInfo.JitXOrderInfoServiceHelper.JitXOrderInfoServiceClient().getJitXOrders(request);
        }

        /// <summary>
        /// 查询订单信息
        /// </summary>
        /// <returns></returns>
        [Obsolete]
        public vipapis.jitx.GetOrdersResponse GetOrders(vipapis.jitx.OrderRequest request)
        {
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.jitx.JitXService.getJitXOrdersForMutiSys");
            return new JitXServiceHelper.JitXServiceClient().getJitXOrdersForMutiSys(request);
        }

        /// <summary>
        /// 查询订单信息
        /// </summary>
        /// <returns></returns>
        [Obsolete]
        public vipapis.jitx.GetOrdersResponse GetOrdersByOrderSn(vipapis.jitx.GetOrdersByOrderSnRequest request)
        {
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.jitx.JitXService.getOrdersByOrderSn");
            return new JitXServiceHelper.JitXServiceClient().getOrdersByOrderSn(request);
        }

        /// <summary>
        /// 订单发货
        /// </summary>
        /// <returns></returns>
        [Obsolete]
        public vipapis.jitx.ShipResponse DeliverySend(vipapis.jitx.ShipRequest request)
        {
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            // Unlike the other methods, this obsolete overload records no call through
            // Tool.CallApiSuccess before shipping.
            return new JitXServiceHelper.JitXServiceClient().ship(request);
        }

        /// <summary>
        /// 订单发货
        /// </summary>
        /// <returns></returns>
        public com.vip.vis.order.jit.service.JitXOrderInfo.ShipResponse DeliverySend(com.vip.vis.order.jit.service.JitXOrderInfo.ShipRequest request)
        {
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "com.vip.vis.order.jit.service.JitXOrderInfo.JitXOrderInfoService.jitXShip");
            // Used by Delivery.DeliverySend, which builds the ShipRequest with a vendor id and a
            // single ship entry.
            return new com.vip.vis.order.jit.service.JitXOrderInfo.JitXOrderInfoServiceHelper.JitXOrderInfoServiceClient().jitXShip(request);
        }

        /// <summary>
        /// Asks JitDeliveryService for SKU price information, with the same credential and record
        /// sequence as the JIT X calls.
        /// </summary>
        public vipapis.delivery.GetSkuPriceResponse GetBarCodePrice(vipapis.delivery.GetSkuPriceRequest request)
        {
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);

            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.delivery.JitDeliveryService.getSkuPriceInfo");
            return new vipapis.delivery.JitDeliveryServiceHelper.JitDeliveryServiceClient().getSkuPriceInfo(request);
        }

        /// <summary>
        /// 调取待退货/换货订单列表
        /// </summary>
        /// <param name="warehouse"></param>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="page"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public vipapis.vreturn.GetReturnInfoResponse GetRefundOrderList(vipapis.common.Warehouse warehouse, string timeFrom, string timeTo, int? page, int? size)
        {
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.vreturn.VendorReturnService.getReturnInfo");
            // The vendor id is the customer's MarketID converted to int; warehouse, time window
            // and paging are passed through, and the third and last arguments are sent as null.
            return new vipapis.vreturn.VendorReturnServiceHelper.VendorReturnServiceClient().getReturnInfo(CommonExtend.ConvertService.ConvertToInt(_ksCustomerEx.MarketID), warehouse, null, timeFrom, timeTo, page, size, null);
        }

        /// <summary>
        /// 调取待退货/换货订单详情信息
        /// </summary>
        /// <param name="warehouse"></param>
        /// <param name="RefundID"></param>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="page"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public vipapis.vreturn.GetReturnDetailResponse GetRefundOrderDetail(vipapis.common.Warehouse warehouse, string RefundID, string timeFrom = null, string timeTo = null, int? page = null, int? size = null)
        {
            // Only the warehouse and refund id are required; the time window and paging default to
            // null.
            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "vipapis.vreturn.VendorReturnService.getReturnDetail");
            // The refund id is passed through unchanged; a time window or paging left null is not
            // sent (Refund asks by return number alone).
            return new vipapis.vreturn.VendorReturnServiceHelper.VendorReturnServiceClient().getReturnDetail(CommonExtend.ConvertService.ConvertToInt(_ksCustomerEx.MarketID), warehouse, RefundID, timeFrom, timeTo, page, size);

        }

    }
}
