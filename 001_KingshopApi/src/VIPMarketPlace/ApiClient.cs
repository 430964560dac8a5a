/*
 * Wraps the marketplace SDK service clients for orders and shipping, after-sales, products,
 * inventory and waybill transport behind one object bound to a single customer record. The
 * constructor checks the customer's authorization, then configures an invocation context from
 * Factory.GetInstance with app key, secret, access token, base URL and connect timeout. The
 * request methods first call InitApiUserInfo to write the credentials into that context again,
 * then build a request object from their arguments and hand it to the matching service client.
 * Most return the SDK response unchanged; CancelWayBill instead reads the reply and turns it into
 * a Result with a code and message.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using Osp.Sdk.Context;
using System;
using System.Collections.Generic;
using vipapis.marketplace.asc;
using vipapis.marketplace.delivery;
using vipapis.marketplace.inventory;
using vipapis.marketplace.product;

namespace Kingshop.Api.VIPMarketPlace
{
    /// <summary>
    /// 接口客户端
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// 快递E通面单
        /// </summary>
        private readonly com.vip.sof.sof.service.TransportServiceHelper.TransportServiceClient _transportClient = new com.vip.sof.sof.service.TransportServiceHelper.TransportServiceClient();
        /// <summary>
        /// The authorization check runs before any field is assigned, so if it throws, no client
        /// object is created. The rest of the constructor is the only place where the base URL and
        /// timeout are set.
        /// </summary>
        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            Torvoza.Kingshop.Commons.Common.ThrowIsAuthorizationExpired(ksCustomerEx.KSCustomer_ID, ksCustomerEx.SessionKeyOverdue);

            _ksCustomerEx = ksCustomerEx;

            string apiUrl = "";

            // The context comes from the SDK factory and is kept in a field. InitApiUserInfo later
            // reuses it and only re-fetches it if the field is null.
            instance = Factory.GetInstance();
            instance.SetAppKey(ksCustomerEx.AppKey);
            instance.SetAppSecret(ksCustomerEx.AppSecret);
            instance.SetAccessToken(ksCustomerEx.SessionKey);
            apiUrl = new KS2_Customer().GetApiUrlForPlatformID(ksCustomerEx.PlatformID);
            // The fixed default URL is set first and is replaced only when the customer table
            // returns a non-blank URL for this customer's PlatformID. A null, empty or
            // whitespace-only lookup keeps the default.
            instance.SetAppURL("https://vop.vipapis.com/");
            if (!string.IsNullOrWhiteSpace(apiUrl))
            {
                instance.SetAppURL(apiUrl);
            }

            // The timeout is applied only here; InitApiUserInfo does not reset it or the URL.
            instance.SetConnectTimeOut(15000);
        }

        //VIP MarketPlace
        private vipapis.marketplace.delivery.SovDeliveryServiceHelper.SovDeliveryServiceClient _client = new vipapis.marketplace.delivery.SovDeliveryServiceHelper.SovDeliveryServiceClient();
        /// <summary>
        /// Each ApiClient creates its own set of service clients. All of them send through the
        /// invocation context configured above.
        /// </summary>
        private vipapis.marketplace.asc.AscServiceHelper.AscServiceClient _ascClient = new vipapis.marketplace.asc.AscServiceHelper.AscServiceClient();
        private vipapis.marketplace.product.ProductServiceHelper.ProductServiceClient _productClient = new vipapis.marketplace.product.ProductServiceHelper.ProductServiceClient();
        private vipapis.marketplace.inventory.InventoryServiceHelper.InventoryServiceClient _inventoryClient = new vipapis.marketplace.inventory.InventoryServiceHelper.InventoryServiceClient();
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Assigned in the constructor and read by InitApiUserInfo before every request.
        /// </summary>
        private Osp.Sdk.Context.InvocationContext instance;

        /// <summary>
        /// Writes key, secret and token from the stored customer record into the context again.
        /// Each request method calls this before sending. It touches neither URL nor timeout, so
        /// those keep their constructor values.
        /// </summary>
        private void InitApiUserInfo()
        {
            if (instance == null)
                instance = Factory.GetInstance();

            instance.SetAppKey(_ksCustomerEx.AppKey);
            instance.SetAppSecret(_ksCustomerEx.AppSecret);
            instance.SetAccessToken(_ksCustomerEx.SessionKey);
        }
        /// <summary>
        /// 获取订单列表（按时间查询）
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="status"></param>
        /// <param name="page"></param>
        /// <param name="page_size"></param>
        /// <returns></returns>
        public vipapis.marketplace.delivery.GetOrdersResponse GetOrderList(DateTime startTime, DateTime endTime, string status, int page, int page_size)
        {
            InitApiUserInfo();

            vipapis.marketplace.delivery.GetOrdersRequest request = new GetOrdersRequest();

            // Both bounds are sent as text in the form yyyy-MM-dd HH:mm:ss, on a 24-hour clock and
            // without any time zone. The DateTime value is formatted as it stands, with no
            // conversion.
            request.SetQuery_start_time(startTime.ToString("yyyy-MM-dd HH:mm:ss"));
            request.SetQuery_end_time(endTime.ToString("yyyy-MM-dd HH:mm:ss"));

            // Page number and page size are passed through unchecked. The caller decides where
            // paging starts and must stop when the response says so.
            request.SetPage(page);
            request.SetLimit(page_size);
            return _client.getOrders(request);
        }

        /// <summary>
        /// 根据单号查询订单
        /// </summary>
        /// <param name="OrderID"></param>
        /// <returns></returns>
        public List<vipapis.marketplace.delivery.SovOrder> GetOrderByEOrderID(string OrderID)
        {
            InitApiUserInfo();

            // Queries by order id alone, using a one-element list. Only the order list from the
            // response is returned, so paging data is dropped.
            vipapis.marketplace.delivery.GetOrdersRequest request = new GetOrdersRequest();
            List<string> order_ids = new List<string>();
            order_ids.Add(OrderID);
            request.SetOrder_ids(order_ids);
            return _client.getOrders(request).GetOrders();
        }

        /// <summary>
        /// 根据单号查询订单商品详情
        /// </summary>
        /// <param name="orderid"></param>
        /// <returns></returns>
        public List<vipapis.marketplace.delivery.OrderDetail> GetOrderProductByOrderID(string orderid)
        {
            InitApiUserInfo();
            List<string> orderids = new List<string>();
            orderids.Add(orderid);
            // The literal "ALL" goes to getOrderDetail as its second argument, with a one-element
            // id list as the first.
            return _client.getOrderDetail(orderids, "ALL");
        }

        /// <summary>
        /// 根据主订单号导出数据
        /// </summary>
        /// <param name="orderid"></param>
        /// <returns></returns>
        public vipapis.marketplace.delivery.ExportOrderByIdResponse ExportOrderByOrderId(string orderid)
        {
            InitApiUserInfo();
            List<string> orderids = new List<string>();
            orderids.Add(orderid);
            // Export also takes a list of ids, here holding just the one main order number.
            vipapis.marketplace.delivery.ExportOrderByIdRequest request = new vipapis.marketplace.delivery.ExportOrderByIdRequest();

            request.SetOrder_ids(orderids);
            return _client.exportOrderById(request);
        }

        /***
         * 订单发货
         */
        public vipapis.marketplace.delivery.ShipResponse Delivery(vipapis.marketplace.delivery.ShipRequest shipRequest)
        {
            InitApiUserInfo();
            // The ShipRequest is sent exactly as the caller built it. Delivery.DeliverySend
            // assembles it with one order and one package.
            return _client.ship(shipRequest);
        }

        public vipapis.marketplace.delivery.BatchGetCancelInfoResponse BatchGetCancelInfo(string orderid)
        {
            InitApiUserInfo();
            // Cancellation info is requested for a single order id per call, despite the batch
            // service.
            vipapis.marketplace.delivery.BatchGetCancelInfoRequest request = new BatchGetCancelInfoRequest();
            request.SetOrder_id(orderid);
            return _client.batchGetCancelInfo(request);
        }

        /// <summary>
        /// 获取售后单列表（按时间查询）
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="status"></param>
        /// <param name="page"></param>
        /// <param name="page_size"></param>
        /// <returns></returns>
        public vipapis.marketplace.asc.GetAscsResponse GetAscs(DateTime startTime, DateTime endTime, string status, int page, int page_size)
        {
            InitApiUserInfo();
            vipapis.marketplace.asc.GetAscsRequest request = new GetAscsRequest();

            // After-sales queries use the same text time format and paging fields as GetOrderList.
            request.SetQuery_start_time(startTime.ToString("yyyy-MM-dd HH:mm:ss"));
            request.SetQuery_end_time(endTime.ToString("yyyy-MM-dd HH:mm:ss"));

            request.SetPage(page);
            request.SetLimit(page_size);
            return _ascClient.getAscs(request);
        }

        /// <summary>
        /// 根据售后单号查询售后单详情
        /// </summary>
        /// <param name="asc_sn"></param>
        /// <returns></returns>
        public vipapis.marketplace.asc.GetAscInfoResponse GetAscInfo(string asc_sn)
        {
            InitApiUserInfo();
            vipapis.marketplace.asc.GetAscInfoRequest request = new GetAscInfoRequest();
            request.SetAsc_sn(asc_sn);
            return _ascClient.getAscInfo(request);
        }


        /// <summary>
        /// 获取商品列表
        /// </summary>
        /// <param name="shelf_status"></param>
        /// <param name="audit_status"></param>
        /// <param name="pageindex"></param>
        /// <param name="pagesize"></param>
        /// <returns></returns>
        public GetProductsResponse GetProducts(string shelf_status, string audit_status, int pageindex, int pagesize)
        {
            InitApiUserInfo();
            GetProductRequest request = new GetProductRequest();
            // An empty or null filter is left unset rather than sent as an empty string.
            // GoodsVIPMarketPlace passes "" for shelf status, so that filter is omitted and only
            // the audit filter goes out.
            if (!string.IsNullOrEmpty(shelf_status))
            {
                request.SetShelf_status(shelf_status);
            }
            if (!string.IsNullOrEmpty(audit_status))
            {
                request.SetAudit_status(audit_status);
            }
            // Limit and page are set in that order, with no range check.
            request.SetLimit(pagesize);
            request.SetPage(pageindex);
            return _productClient.getProducts(request);
        }
        /// <summary>
        /// 获取商品详情
        /// </summary>
        /// <param name="spu_id"></param>
        /// <returns></returns>
        public vipapis.marketplace.product.ProductDetail GetProductById(string spu_id)
        {
            InitApiUserInfo();
            // The product download calls this once per SPU found while paging, so one listing page
            // costs one extra request per product.
            return _productClient.getProductById(spu_id);
        }

        /// <summary>
        /// 获取指定SKU最新库存
        /// </summary>
        /// <param name="sku_id"></param>
        /// <returns></returns>
        public GetSkuStockResponse GetSkuStock(string sku_id)
        {
            InitApiUserInfo();
            GetSkuStockRequest request = new GetSkuStockRequest();
            // Stock is looked up one SKU at a time; the product download calls this for every SKU
            // of every product.
            request.SetSku_id(sku_id);
            return _inventoryClient.getSkuStock(request);
        }

        /// <summary>
        /// 更新SKU库存
        /// </summary>
        /// <param name="sku_id"></param>
        /// <param name="quantity"></param>
        /// <returns></returns>
        public UpdateSkuStockResponse UpdateSkuStock(string sku_id, int quantity)
        {
            InitApiUserInfo();
            UpdateSkuStockRequest request = new UpdateSkuStockRequest();
            request.SetSku_id(sku_id);
            // The quantity is sent as given, with no check for negative values.
            request.SetQuantity(quantity);
            return _inventoryClient.updateSkuStock(request);
        }

        /// <summary>
        /// 商品下架
        /// </summary>
        /// <param name="spu_ids"></param>
        /// <param name="off_shelf_reason"></param>
        /// <returns></returns>
        public OffShelfResponse OffShelf(List<string> spu_ids, int off_shelf_reason)
        {
            InitApiUserInfo();
            OffShelfProduct request = new OffShelfProduct();
            // Several SPUs go in one request; the reason code is passed on unchanged.
            request.SetSpu_ids(spu_ids);
            request.SetOff_shelf_reason(off_shelf_reason);
            return _productClient.offShelf(request);
        }

        /// <summary>
        /// 商品上架
        /// </summary>
        /// <param name="spu_ids"></param>
        /// <returns></returns>
        public OnShelfResponse OnShelf(List<string> spu_ids)
        {
            InitApiUserInfo();
            OnShelfProduct request = new OnShelfProduct();
            // Takes the same list form as OffShelf, with no reason field.
            request.SetSpu_ids(spu_ids);
            return _productClient.onShelf(request);
        }

        /// <summary>
        /// 获取SKU详情
        /// </summary>
        /// <param name="sku_id"></param>
        /// <returns></returns>
        public SkuDetail GetSkuById(string sku_id)
        {
            InitApiUserInfo();
            // Fetches one SKU by its platform id.
            return _productClient.getSkuById(sku_id);
        }

        public void ExecuteUploadListApi(string data_type, string jsonData)
        {
            try
            {
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 取消唯品会MarketPlace电子面单
        /// </summary>
        /// <param name="retailOrderId">零售订单号</param>
        /// <param name="eOrderID">平台订单号</param>
        /// <param name="logisticsId">物流公司ID</param>
        /// <param name="trackingNo">单号</param>
        /// <param name="name">姓名</param>
        /// <param name="tel">手机</param>
        /// <param name="address">地址</param>
        /// <returns></returns>
        public Torvoza.Core.Result CancelWayBill(string retailOrderId, string eOrderID, string logisticsId, string trackingNo, string name, string tel, string address)
        {
            InitApiUserInfo();

            // Code 0 means the waybill was cancelled and -1 means it was not. ExpressEBill copies
            // only the negative case into its own ApiResult.
            Torvoza.Core.Result result = new Torvoza.Core.Result();
            com.vip.sof.sof.service.CancelUpdateShipTransportNoVopParam request = new com.vip.sof.sof.service.CancelUpdateShipTransportNoVopParam();
            List<com.vip.sof.sof.service.TransportVopItem> transportvopitemlist = new List<com.vip.sof.sof.service.TransportVopItem>();
            // Exactly one transport item is sent, combining tracking number, carrier code,
            // platform order number and the sender's name, phone and address.
            com.vip.sof.sof.service.TransportVopItem transportvopitem = new com.vip.sof.sof.service.TransportVopItem();
            transportvopitem.SetTransport_no(trackingNo);//订单运单信息 物流单号，必须为唯品会后台允许打印的物流单号，否则视为失败
            transportvopitem.SetCarriers_code(logisticsId);
            transportvopitem.SetOrder_sn(eOrderID);
            transportvopitem.SetName(name);
            transportvopitem.SetTel(tel);
            transportvopitem.SetAddress(address);
            transportvopitemlist.Add(transportvopitem);
            request.SetTransport_list(transportvopitemlist);
            // The store id comes from RealUserId. ExpressEBill fills it from the shop configured
            // for waybills, not from the order's own shop.
            request.SetStore_id(_ksCustomerEx.RealUserId);
            List<com.vip.sof.sof.service.CommonTransportNoVopResult> response = _transportClient.cancelTransportNoBatchForVop(request);

            //取消成功返回1
            if (response!=null&&response.Count>0&&response[0]!=null)
            {
                // Only the first result in the reply is examined. For example, an op_result that
                // converts to 1 gives Code 0 and the success message. An op_result of 0 gives Code
                // -1, with the platform's error message appended to the failure text.
                if (Torvoza.Core.ConvertService.ConvertToInt(response[0].GetOp_result())==1)
                {
                    result.Code = 0;
                    result.Message = "取消唯品会MarketPlace电子面单成功";
                }
                else
                {
                    result.Code = -1;
                    result.Message = "取消唯品会MarketPlace电子面单失败 " + response[0].GetError_msg();
                }
            }
            else
            {
                // A null or empty reply, or a null first entry, counts as failure with only the
                // generic message.
                result.Code = -1;
                result.Message = "取消唯品会MarketPlace电子面单失败";
            }
            // Request and response are written to the log as JSON only when cancellation failed.
            if (result.Code<0)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("VIPMarketPlace.ApiClient.CancelWayBill", "Requeet:"+Torvoza.Kingshop.Commons.UstomConvert.ToJson(request) + ",Response" + Torvoza.Kingshop.Commons.UstomConvert.ToJson(response));
            }
            return result;
        }

    }
}
