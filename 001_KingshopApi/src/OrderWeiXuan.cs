/*
 * Downloads orders from an external order API and passes them to OrderProcessWeiXuan for
 * conversion and saving. A time-range download first reads the order count, then asks for pages of
 * 30 starting from the last page, converts each order and saves in batches. Around the run it
 * records the start, the end, the outcome and a text log. A list of order numbers is fetched
 * instead with one call per number and saved together. Every API response is checked by
 * GetErrorMsg before parsing, and MapAsOrder turns each JSON order into a WeiXuanOrderInfo.
 */
namespace Kingshop.Api
{
    using CommonExtend;
    using Kingshop.Api.WeiXuan;
    using Torvoza.Kingshop.Commons;
    using Kingshop.Dal;
    using Kingshop.Entity;
    using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
    using Kingshop.IApi;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Text;

    public class OrderWeiXuan : IOrder
    {
        /// <summary>
        /// Holds one row per time-range download run. It is inserted at the start and updated in
        /// the finally block.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives per-order conversion failures. Writes go through InsertAsync without waiting,
        /// so the download does not block on them.
        /// </summary>
        protected readonly KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new KS2_RetailOrderStatusLog();
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Converts API orders into retail order entities and owns the batch size and save logic
        /// that the download loops rely on.
        /// </summary>
        private readonly OrderProcessWeiXuan _orderProcess;

        /// <summary>
        /// The API client and order processor are built from the same customer settings, so all
        /// calls and saves target that one customer.
        /// </summary>
        public OrderWeiXuan(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessWeiXuan(ksCustomerEx);
        }

        /// <summary>
        /// 下载订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            // A single GUID tags both the download log row and every batch saved in this run,
            // which ties the saved orders back to the run.
            string guid = Utils.NewGuid();
            ApiResult apiResult = new ApiResult();
            Kingshop.Entity.KS2_RetailOrderDownloadLog orderDownloadLog = new Kingshop.Entity.KS2_RetailOrderDownloadLog()
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };
            // The token refresh comes before the log insert and the try block, so a refresh
            // failure propagates to the caller and no log row is written.
            WeiXuanEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx);
            //记录日志的StringBuilder
            StringBuilder sbLog = new StringBuilder();
            sbLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}]蘑菇街平台订单，参数：timeFrom={2}，timeTo={3}", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                // The log row is inserted before downloading so that the Update in the finally
                // block has a row to change, whether the run succeeds or fails.
                _dalKS2_RetailOrderDownloadLog.Insert(orderDownloadLog);
                int total;
                // The total is the count reported by the API. It is not the number of orders
                // actually converted or saved, since conversion failures are skipped.
                DownloadOnlineOrder(timeFrom, timeTo, guid, out total);
                orderDownloadLog.OrderTotal = total;
                sbLog.AppendLine(string.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), orderDownloadLog.OrderTotal.ToString()));
                apiResult.Code = 1;
                orderDownloadLog.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                orderDownloadLog.IsDownloadSucceed = false;
                sbLog.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sbLog.AppendLine(ex.Message);
                sbLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Runs on both success and failure. It stamps the end time, copies the error
                // message (null on success), writes the text log and persists the log row.
                orderDownloadLog.TimeEndDownload = DateTime.Now;
                orderDownloadLog.Msg = apiResult.Msg;
                sbLog.AppendLine();
                sbLog.AppendLine();
                Log.SaveLog(sbLog.ToString());
                _dalKS2_RetailOrderDownloadLog.Update(orderDownloadLog);
            }
            return apiResult;
        }

        /// <summary>
        /// Downloads specific orders by number and saves them all in one call. No download log row
        /// is written for this path. Any API or parse error aborts the whole list and is reported
        /// through the result.
        /// </summary>
        public ApiResult Download(List<string> eOrderIDList)
        {
            string guid = Utils.NewGuid();
            ApiResult apiResult = new ApiResult();
            try
            {
                var retailOrderList = GetOnlineOrder(eOrderIDList);
                _orderProcess.SaveByList(retailOrderList, guid);
                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                Log.SaveLog("线上订单下载", ex);
            }
            return apiResult;
        }

        /// <summary>
        /// 下载等待卖家确认出库的订单
        /// </summary>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            ApiResult apiResult = new ApiResult();
            apiResult.Code = 1;
            return apiResult;
        }

        /// <summary>
        /// An ExceptionHelper thrown during conversion is recorded against that order number and
        /// the order is skipped, so the rest still come back. Any other exception type ends the
        /// whole call.
        /// </summary>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();
            List<WeiXuanOrderInfo> onlineOrders = GetOrderList(eOrderIDList);
            foreach (WeiXuanOrderInfo onlineOrder in onlineOrders)
            {
                try
                {
                    var retailOrder = _orderProcess.TransToEntity(onlineOrder);
                    retailOrderList.Add(retailOrder);
                }
                catch (ExceptionHelper ex)
                {
                    string eOrderID = ConvertService.ConvertToString(onlineOrder.shopOrderId);
                    KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog()
                    {
                        EOrderID = eOrderID,
                        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message
                    };
                    _dalKS2_RetailOrderStatusLog.InsertAsync(log);
                    Log.SaveLog("DownloadNormalOrder", string.Format("线上订单号:{0}. {1}({2})", eOrderID, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                }
            }
            return retailOrderList;
        }

        /// <summary>
        /// Makes one API call per order number, in order. The first failing call throws, and no
        /// partial list is returned.
        /// </summary>
        private List<WeiXuanOrderInfo> GetOrderList(List<string> eOrderIDList)
        {
            List<WeiXuanOrderInfo> weixuanOrders = new List<WeiXuanOrderInfo>();
            WeiXuanOrderInfo order;
            foreach (string eOrderID in eOrderIDList)
            {
                order = GetOrderInfo(eOrderID);
                weixuanOrders.Add(order);
            }
            return weixuanOrders;
        }

        /// <summary>
        /// Fetches a single order by number. An error response is turned into an exception before
        /// any parsing, so the JSON path below is read only from a well-formed reply.
        /// </summary>
        public WeiXuanOrderInfo GetOrderInfo(string eOrderID)
        {
            string JsonResult = _apiClient.GetOrder(eOrderID);
            string errorMsg = GetErrorMsg(JsonResult);
            if (!string.IsNullOrWhiteSpace(errorMsg))
            {
                throw new Exception(errorMsg);
            }
            // For a single-order request, result.data holds the order object itself rather than a
            // list.
            JToken jo = JsonConvert.DeserializeObject(JsonResult) as JToken;
            JToken jtOrder = jo["result"]["data"];
            WeiXuanOrderInfo orderInfo = MapAsOrder(jtOrder);
            return orderInfo;
        }

        /// <summary>
        /// Works out the page count by rounding up, then walks from the last page down to page 1.
        /// For example, a count of 61 with 30 per page gives 2 remainder 1, so 3 pages, read as
        /// page 3, then 2, then 1. Converted orders build up across pages and are saved whenever
        /// the batch size is reached. A count of 0 skips the loop, and only the final save runs.
        /// </summary>
        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();
            int orderTotal = GetOrderTotal(timeFrom, timeTo);
            int totalPage;
            int pageSize = 30;
            totalPage = orderTotal % pageSize == 0 ? orderTotal / pageSize : orderTotal / pageSize + 1;
            // The output total is set before any page is fetched, so it reflects the reported
            // count even if a later page call throws.
            total = orderTotal;
            while (totalPage > 0)
            {
                List<WeiXuanOrderInfo> onlineOrders = GetOrderList(timeFrom, timeTo, totalPage, pageSize);
                foreach (WeiXuanOrderInfo onlineOrder in onlineOrders)
                {
                    try
                    {
                        KS2_RetailOrderInfo retailOrder = _orderProcess.TransToEntity(onlineOrder);
                        retailOrderList.Add(retailOrder);
                    }
                    catch (ExceptionHelper ex)
                    {
                        string eOrderID = ConvertService.ConvertToString(onlineOrder.shopOrderId);
                        KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog()
                        {
                            EOrderID = eOrderID,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        _dalKS2_RetailOrderStatusLog.InsertAsync(log);
                        Log.SaveLog("DownloadNormalOrder", string.Format("线上订单号:{0}. {1}({2})", eOrderID, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                    }
                }
                //保存订单
                if (retailOrderList.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);
                }
                totalPage--;
            }
            //保存最后小于批量提交数量的一批数据
            _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);
            return true;
        }

        /// <summary>
        /// Reads one page of orders. The error check sits inside the try block, so API errors and
        /// missing-node errors are logged together with the raw JSON before being rethrown to the
        /// download loop.
        /// </summary>
        private List<WeiXuanOrderInfo> GetOrderList(DateTime timeFrom, DateTime timeTo, int pageIndex, int pageSize)
        {
            string JsonResult = _apiClient.GetOrderList(timeFrom, timeTo, pageIndex, pageSize);
            string errorMsg = GetErrorMsg(JsonResult);
            try
            {
                List<WeiXuanOrderInfo> weixuanOrders = new List<WeiXuanOrderInfo>();
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    throw new Exception(errorMsg);
                }
                JObject jo = JsonConvert.DeserializeObject(JsonResult) as JObject;
                // The order array lives at result.data.openApiOrderDetailResDtos. A reply without
                // it is treated as a failure rather than as an empty page.
                if (jo["result"]["data"]["openApiOrderDetailResDtos"] == null)
                {
                    throw new Exception("不包含结点result.data.openApiOrderDetailResDtos");
                }
                JToken jtOrders = jo["result"]["data"]["openApiOrderDetailResDtos"];
                WeiXuanOrderInfo orderInfo;
                foreach (JToken jtOrder in jtOrders)
                {
                    orderInfo = MapAsOrder(jtOrder);
                    weixuanOrders.Add(orderInfo);
                }
                return weixuanOrders;
            }
            catch (Exception ex)
            {
                Log.SaveLog("OrderWeiXuan.GetOrderList Json转换", ex, JsonResult);
                throw ex;
            }
        }

        /// <summary>
        /// Copies the order fields from JSON as strings, without any parsing or unit conversion.
        /// Numeric and date values keep their raw text for the order processor to interpret.
        /// Consignee fields are read from the order's top level into a nested object.
        /// </summary>
        private WeiXuanOrderInfo MapAsOrder(JToken jtOrder)
        {
            WeiXuanOrderInfo orderInfo = new WeiXuanOrderInfo();
            orderInfo.consigneeInfo = new WeiXuanConsigneeInfo();
            orderInfo.itemOrderInfos = new List<WeiXuanItemDetailInfo>();
            orderInfo.promotionInfo = new List<WeiXuanPromotion>();
            orderInfo.buyerAccountId = ConvertService.ConvertToString(jtOrder["buyerAccountId"]);
            orderInfo.buyerName = ConvertService.ConvertToString(jtOrder["buyerName"]);
            orderInfo.buyerUserId = ConvertService.ConvertToString(jtOrder["buyerUserId"]);
            orderInfo.createdStr = ConvertService.ConvertToString(jtOrder["createdStr"]);
            orderInfo.isRate = ConvertService.ConvertToString(jtOrder["isRate"]);
            orderInfo.orderStatus = ConvertService.ConvertToString(jtOrder["orderStatus"]);
            orderInfo.orderTags = ConvertService.ConvertToString(jtOrder["orderTags"]);
            orderInfo.payOrderId = ConvertService.ConvertToString(jtOrder["payOrderId"]);
            orderInfo.payTimeStr = ConvertService.ConvertToString(jtOrder["payTimeStr"]);
            orderInfo.platformPromotionAmount = ConvertService.ConvertToString(jtOrder["platformPromotionAmount"]);
            orderInfo.promotionAmount = ConvertService.ConvertToString(jtOrder["promotionAmount"]);
            orderInfo.receiveTimeStr = ConvertService.ConvertToString(jtOrder["receiveTimeStr"]);
            orderInfo.sellerAccountId = ConvertService.ConvertToString(jtOrder["sellerAccountId"]);
            orderInfo.sellerName = ConvertService.ConvertToString(jtOrder["sellerName"]);
            orderInfo.sellerUserId = ConvertService.ConvertToString(jtOrder["sellerUserId"]);
            orderInfo.shipExpense = ConvertService.ConvertToString(jtOrder["shipExpense"]);
            orderInfo.shipExpressId = ConvertService.ConvertToString(jtOrder["shipExpressId"]);
            orderInfo.shipExpressName = ConvertService.ConvertToString(jtOrder["shipExpressName"]);
            orderInfo.shipTimeStr = ConvertService.ConvertToString(jtOrder["shipTimeStr"]);
            orderInfo.shipType = ConvertService.ConvertToString(jtOrder["shipType"]);
            orderInfo.shopOrderId = ConvertService.ConvertToString(jtOrder["shopOrderId"]);
            orderInfo.shopOrderPrice = ConvertService.ConvertToString(jtOrder["shopOrderPrice"]);
            orderInfo.shopOrderType = ConvertService.ConvertToString(jtOrder["shopOrderType"]);
            orderInfo.shopPromotionAmount = ConvertService.ConvertToString(jtOrder["shopPromotionAmount"]);
            orderInfo.stageStatus = ConvertService.ConvertToString(jtOrder["stageStatus"]);

            // The comment fields are assigned only when their nodes exist, so an order without
            // them keeps the default value of WeiXuanOrderInfo.
            if (jtOrder["buyerComment"] != null)
            {
                orderInfo.buyerComment = ConvertService.ConvertToString(jtOrder["buyerComment"]);
            }
            if (jtOrder["sellerComment"] != null)
            {
                orderInfo.sellerComment = ConvertService.ConvertToString(jtOrder["sellerComment"]);
            }


            orderInfo.consigneeInfo.receiverAddress = ConvertService.ConvertToString(jtOrder["receiverAddress"]);
            orderInfo.consigneeInfo.receiverArea = ConvertService.ConvertToString(jtOrder["receiverArea"]);
            orderInfo.consigneeInfo.receiverCity = ConvertService.ConvertToString(jtOrder["receiverCity"]);
            orderInfo.consigneeInfo.receiverMobile = ConvertService.ConvertToString(jtOrder["receiverMobile"]);
            orderInfo.consigneeInfo.receiverName = ConvertService.ConvertToString(jtOrder["receiverName"]);
            orderInfo.consigneeInfo.receiverPhone = ConvertService.ConvertToString(jtOrder["receiverPhone"]);
            orderInfo.consigneeInfo.receiverProvince = ConvertService.ConvertToString(jtOrder["receiverProvince"]);
            orderInfo.consigneeInfo.receiverZip = ConvertService.ConvertToString(jtOrder["receiverZip"]);

            // Each entry of itemOrderInfos becomes one item, in array order.
            foreach (JToken jtGoods in jtOrder["itemOrderInfos"])
            {
                WeiXuanItemDetailInfo goodsInfo = new WeiXuanItemDetailInfo();
                goodsInfo.img = ConvertService.ConvertToString(jtGoods["img"]);
                goodsInfo.imgUrl = ConvertService.ConvertToString(jtGoods["imgUrl"]);
                goodsInfo.itemCode = ConvertService.ConvertToString(jtGoods["itemCode"]);
                goodsInfo.itemId = ConvertService.ConvertToString(jtGoods["itemId"]);
                goodsInfo.itemOrderId = ConvertService.ConvertToString(jtGoods["itemOrderId"]);
                goodsInfo.nowPrice = ConvertService.ConvertToString(jtGoods["nowPrice"]);
                goodsInfo.number = ConvertService.ConvertToString(jtGoods["number"]);
                goodsInfo.orderStatus = ConvertService.ConvertToString(jtGoods["orderStatus"]);
                goodsInfo.price = ConvertService.ConvertToString(jtGoods["price"]);
                goodsInfo.refundStatus = ConvertService.ConvertToString(jtGoods["refundStatus"]);
                goodsInfo.skuCode = ConvertService.ConvertToString(jtGoods["skuCode"]);
                goodsInfo.skuId = ConvertService.ConvertToString(jtGoods["skuId"]);
                goodsInfo.title = ConvertService.ConvertToString(jtGoods["title"]);

                orderInfo.itemOrderInfos.Add(goodsInfo);
            }
            // Each of the three promotion amounts that parses above 0 becomes its own promotion
            // entry. The raw string is kept, and the name marks the unit as cents. For example,
            // platform 500, payment 0 and shop 200 give two entries, platform and shop.
            if (orderInfo.platformPromotionAmount.ConvertToDecimal() > 0)
            {
                WeiXuanPromotion promInfo = new WeiXuanPromotion();
                promInfo.PromoName = "平台优惠(分)";
                promInfo.PromoPrice = orderInfo.platformPromotionAmount;
                orderInfo.promotionInfo.Add(promInfo);
            }
            if (orderInfo.promotionAmount.ConvertToDecimal() > 0)
            {
                WeiXuanPromotion promInfo = new WeiXuanPromotion();
                promInfo.PromoName = "支付级优惠(分)";
                promInfo.PromoPrice = orderInfo.promotionAmount;
                orderInfo.promotionInfo.Add(promInfo);
            }
            if (orderInfo.shopPromotionAmount.ConvertToDecimal() > 0)
            {
                WeiXuanPromotion promInfo = new WeiXuanPromotion();
                promInfo.PromoName = " 店铺优惠(分)";
                promInfo.PromoPrice = orderInfo.shopPromotionAmount;
                orderInfo.promotionInfo.Add(promInfo);
            }
            return orderInfo;
        }

        /// <summary>
        /// Asks for page 1 with a page size of 1 only to read totalNum, which keeps this count
        /// request as small as possible.
        /// </summary>
        private int GetOrderTotal(DateTime timeFrom, DateTime timeTo)
        {
            string JsonResult = _apiClient.GetOrderList(timeFrom, timeTo, 1, 1);
            string errorMsg = GetErrorMsg(JsonResult);
            if (!string.IsNullOrEmpty(errorMsg))
            {
                throw new Exception(errorMsg);
            }
            JObject jo = JsonConvert.DeserializeObject(JsonResult) as JObject;
            if (jo["result"]["data"]["totalNum"] == null)
            {
                throw new Exception("不包含结点“result.data.totalNum”");
            }
            int orderTotal = ConvertService.ConvertToInt(jo["result"]["data"]["totalNum"]);
            return orderTotal;
        }

        /// <summary>
        /// Returns an empty string when the reply is usable. Otherwise it returns a message. If
        /// both result and status are missing, the status message replaces the result message.
        /// </summary>
        private string GetErrorMsg(string Json)
        {
            string errorMsg = "";
            JObject jo = JsonConvert.DeserializeObject(Json) as JObject;
            if (jo["result"] == null)
            {
                errorMsg = "不包含结点“result”";
            }
            if (jo["status"] == null)
            {
                errorMsg = "不包含结点“status”";
            }
            //当data有值时，无论code是否有值，一律不返回错误信息
            if (string.IsNullOrEmpty(errorMsg) && !ConvertService.ConvertToBool(jo["result"]["data"]) && ConvertService.ConvertToString(jo["status"]["code"]) != "0000000")
            {
                errorMsg = ConvertService.ConvertToString(jo["status"]["code"]) + ":" + ConvertService.ConvertToString(jo["status"]["msg"]);
            }
            return errorMsg;
        }
    }
}
