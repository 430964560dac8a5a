/*
 * Downloads Mogujie orders for one shop customer, either for a time window or for a list of
 * platform order IDs, and hands them to OrderProcessMogujie for conversion and saving. ApiClient
 * returns raw JSON, GetErrorMsg screens it, and MapAsOrder copies it field by field into
 * MogujieOrderInfo before TransToEntity turns each order into a KS2_RetailOrderInfo. The
 * time-window path first reads the platform's total count, then walks the pages from last to first
 * and saves orders in batches. An order whose conversion throws ExceptionHelper is skipped and
 * written to a status log. Any other exception aborts the run and is reported through ApiResult
 * with Code -1.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Kingshop.Api.Mogujie;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Torvoza.Core;
using CommonExtend;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api
{
    /// <summary>
    /// 蘑菇街订单业务类
    /// </summary>
    public class OrderMogujie : Kingshop.IApi.IOrder
    {
        #region 构造函数及变量
        /// <summary>
        /// The constructor builds all three collaborators from the same customer, so API calls,
        /// conversion and saving all act for one shop.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly OrderProcessMogujie _orderProcess;
        /// <summary>
        /// 构建实例
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        public OrderMogujie(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessMogujie(ksCustomerEx);
        }
        #endregion

        #region 变量
        /// <summary>
        /// Holds the download log rows. Each time-window download inserts one row at the start and
        /// updates it when it ends.
        /// </summary>
        private readonly Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives a failure record for each order that cannot be converted.
        /// </summary>
        protected readonly Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Dal.KS2_RetailOrderStatusLog();
        #endregion

        #region IOrder成员
        /// <summary>
        /// 从蘑菇街下载线上订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            // The guid ties the download log row to the orders saved in this run, because the same
            // value is passed to the batch saves.
            var guid = Utils.NewGuid();
            var rs = new ApiResult();
            Entity.KS2_RetailOrderDownloadLog logdataDownloadLog = new Entity.KS2_RetailOrderDownloadLog { GUID = guid, KSCustomer_ID = _ksCustomerEx.KSCustomer_ID, TimeFrom = timeFrom, TimeTo = timeTo, TimeStartDownload = DateTime.Now };
            var logmsg = new StringBuilder();
            logmsg.AppendLine(string.Format("[{0}]开始下载店铺[{1}]蘑菇街平台订单，参数：timeFrom={2}，timeTo={3}", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                // The log row is inserted before any platform call, so a record exists even when
                // the download fails. The finally block then updates this same row with the end
                // time and the outcome.
                _dalKS2_RetailOrderDownloadLog.Insert(logdataDownloadLog);
                //刷新授权
                MogujieEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx);
                int total;
                DownloadOnlineOrder(timeFrom, timeTo, guid, out total);
                // OrderTotal is the count the platform reported, not the number of orders that
                // converted or were saved.
                logdataDownloadLog.OrderTotal = total;
                logmsg.AppendLine(string.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), logdataDownloadLog.OrderTotal.ToString()));
                // Code 1 marks success. rs.Msg is only assigned in the catch, so the log row's Msg
                // is set from that path alone.
                rs.Code = 1;
                logdataDownloadLog.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                // Any exception not handled per order ends up here, for example one thrown by the
                // count request, a page request or a batch save.
                rs.Code = -1;
                rs.Msg = ex.Message;
                logdataDownloadLog.IsDownloadSucceed = false;
                logmsg.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                logmsg.AppendLine(ex.Message);
                logmsg.AppendLine(ex.StackTrace);
            }
            finally
            {
                logdataDownloadLog.TimeEndDownload = DateTime.Now;
                logdataDownloadLog.Msg = rs.Msg;
                logmsg.AppendLine();
                logmsg.AppendLine();
                // The text log is written in the finally block, so it is saved on both success and
                // failure.
                Log.SaveLog(logmsg.ToString());//日志单独保存
                _dalKS2_RetailOrderDownloadLog.Update(logdataDownloadLog);
            }
            return rs;
        }

        /// <summary>
        /// 根据订单ID下载
        /// </summary>
        /// <param name="eOrderIDList"></param>
        /// <returns></returns>
        public ApiResult Download(List<string> eOrderIDList)
        {
            var guid = Utils.NewGuid();
            var rs = new ApiResult();
            try
            {
                // GetOnlineOrder fetches each ID one at a time. An API error on any ID throws
                // before SaveByList, so in that case nothing from the list is saved.
                List<KS2_RetailOrderInfo> listKSOrder = GetOnlineOrder(eOrderIDList);
                _orderProcess.SaveByList(listKSOrder, guid);
                rs.Code = 1;
            }
            catch (Exception ex)
            {
                rs.Code = -1;
                rs.Msg = ex.Message;
                Log.SaveLog("线上订单下载", ex);
            }
            return rs;
        }

        /// <summary>
        /// 下载待出库订单，蘑菇街不需要处理
        /// </summary>
        /// <returns></returns>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            // Returns success without calling the platform, and timeTo is not used.
            ApiResult rs = new ApiResult();
            rs.Code = 1;
            return rs;
        }
        #endregion

        #region 获取蘑菇街订单信息

        /// <summary>
        /// Converts the fetched orders and returns the ones that succeed. An order whose
        /// TransToEntity throws ExceptionHelper is logged and left out.
        /// </summary>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            var listOrder = new List<KS2_RetailOrderInfo>();
            List<MogujieOrderInfo> listOrderEx = GetOrderList(eOrderIDList);
            foreach (MogujieOrderInfo itemOrder in listOrderEx)
            {
                try
                {
                    KS2_RetailOrderInfo orderInfo = _orderProcess.TransToEntity(itemOrder);
                    listOrder.Add(orderInfo);
                }
                catch (ExceptionHelper ex)
                {
                    string orderIDOld = itemOrder.shopOrderId.ConvertToString();
                    var orderStatus = new KS2_EOrderDownloadLog { EOrderID = orderIDOld, KSCustomer_ID = _ksCustomerEx.KSCustomer_ID, CreatedTime = DateTime.Now, Msg = ex.Message };

                    // The failure record carries the platform order number and the exception
                    // message. DownloadOnlineOrder handles failures the same way.
                    _dalKS2_RetailOrderStatusLog.InsertAsync(orderStatus);

                    Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", orderIDOld, ex.Message, ex.errorCode.ConvertToString()));
                }
            }
            return listOrder;
        }

        /// <summary>
        /// Requests each order ID separately and keeps the input order. An empty ID list gives an
        /// empty result without any API call.
        /// </summary>
        private List<MogujieOrderInfo> GetOrderList(List<string> eOrderIDList)
        {
            List<MogujieOrderInfo> orderList = new List<MogujieOrderInfo>();

            MogujieOrderInfo mogujieOrder;

            foreach (string _orderId in eOrderIDList)
            {
                mogujieOrder = GetOrderInfo(_orderId);
                orderList.Add(mogujieOrder);
            }

            return orderList;
        }

        public MogujieOrderInfo GetOrderInfo(string eOrderID)
        {
            #region 获取订单列表
            // Errors found by GetErrorMsg are thrown as a plain Exception. The per-order
            // ExceptionHelper handlers therefore do not catch them, and they stop the whole by-ID
            // download.
            string json = _apiClient.GetOrder(eOrderID);
            string errorMessage = GetErrorMsg(json);
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new Exception(errorMessage);
            }

            JToken jtResult = JsonConvert.DeserializeObject(json) as JToken;
            // A single-order response carries the order object directly under result.data. The
            // list response instead nests its orders under openApiOrderDetailResDtos.
            JToken data = jtResult["result"]["data"];

            MogujieOrderInfo orderModel = MapAsOrder(data);

            
            #endregion

            return orderModel;
        }
        /// <summary>
        /// Pages through the window and saves orders in batches. total receives the platform's
        /// count before any page is fetched, and true is the only value returned.
        /// </summary>
        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            List<KS2_RetailOrderInfo> listOrder = new List<KS2_RetailOrderInfo>();
            // The count comes from a separate one-record request, so the number of pages is worked
            // out from that figure rather than from the page responses.
            int orderTotal = GetOrderTotal(timeFrom, timeTo);
            int totalpage;
            int pagesize = 30;
            // This is ceiling division. For 65 orders and a page size of 30, 65 % 30 is 5, so
            // totalpage is 65 / 30 + 1 = 3. For 60 orders it is exactly 2, and for 0 orders it is
            // 0, so the loop is skipped.
            totalpage = orderTotal % pagesize == 0 ? orderTotal / pagesize : (orderTotal / pagesize) + 1;
            total = orderTotal;
            // Pages are requested from the last page down to page 1, so with 3 pages the calls use
            // page indexes 3, 2 and 1.
            while (totalpage > 0)
            {
                List<MogujieOrderInfo> _listOrder = GetOrderList(timeFrom, timeTo, totalpage, pagesize);
                foreach (var itemOrder in _listOrder)
                {
                    try
                    {
                        KS2_RetailOrderInfo ksOrder = _orderProcess.TransToEntity(itemOrder);
                        listOrder.Add(ksOrder);
                    }
                    catch (ExceptionHelper ex)
                    {
                        string orderIDOld = itemOrder.shopOrderId.ConvertToString();
                        var orderStatus = new KS2_EOrderDownloadLog { EOrderID = orderIDOld, KSCustomer_ID = _ksCustomerEx.KSCustomer_ID, CreatedTime = DateTime.Now, Msg = ex.Message };

                        _dalKS2_RetailOrderStatusLog.InsertAsync(orderStatus);

                        Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", orderIDOld, ex.Message, ex.errorCode.ConvertToString()));
                    }
                }
                // listOrder keeps growing across pages and is flushed once it reaches
                // OrderBatchSaveAmount. Passing it by ref lets SaveAndClearRetailOrder act on the
                // caller's own list.
                if (listOrder.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    _orderProcess.SaveAndClearRetailOrder(ref listOrder, guid);
                }
                totalpage = totalpage - 1;
            }
            // Saves whatever is left after the last page. This may be less than a full batch, or
            // an empty list when the window had no orders.
            _orderProcess.SaveAndClearRetailOrder(ref listOrder, guid);
            return true;
        }

        /// <summary>
        /// Fetches one page and maps each element of result.data.openApiOrderDetailResDtos. The
        /// error check sits inside the try, so the raw JSON is logged with any failure before the
        /// exception is rethrown.
        /// </summary>
        List<MogujieOrderInfo> GetOrderList(DateTime timeFrom, DateTime timeTo, int pageIndex, int pageSize)
        {
            #region 获取订单列表
            string json = _apiClient.GetOrderList(timeFrom, timeTo, pageIndex, pageSize);
            string errorMessage = GetErrorMsg(json);
            try
            {
                List<MogujieOrderInfo> myOrderList = new List<MogujieOrderInfo>();
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    throw new Exception(errorMessage);
                }

                var jsonModel = JsonConvert.DeserializeObject(json) as JObject;

                // A missing order array is treated as an error rather than as an empty page.
                if (jsonModel["result"]["data"]["openApiOrderDetailResDtos"] == null)
                {
                    throw new Exception("不包含结点result.data.openApiOrderDetailResDtos");
                }

                JToken data = jsonModel["result"]["data"]["openApiOrderDetailResDtos"];
                MogujieOrderInfo order;
                foreach (var item in data)
                {
                    order = MapAsOrder(item);
                    myOrderList.Add(order);
                }

                return myOrderList;
            }
            catch (Exception exception)
            {
                Log.SaveLog("OrderMoGujie.GetOrderList Json转换", exception, json);
                throw exception;
            }
            #endregion
        }

        /// <summary>
        /// Builds a MogujieOrderInfo from one order JSON object and copies every field as a string.
        /// Receiver fields are read from the order's top level into consigneeInfo. Each element of
        /// itemOrderInfos becomes one item entry, and the three promotion amount fields may each
        /// become a promotion entry.
        /// </summary>
        MogujieOrderInfo MapAsOrder(JToken jtOrder)
        {
            MogujieOrderInfo orderModel = new MogujieOrderInfo();
            orderModel.consigneeInfo = new MogujieConsigneeInfo();
            orderModel.itemOrderInfos = new List<MogujieItemDetailInfo>();
            orderModel.promotionInfo = new List<MogujiePromotion>();
            orderModel.buyerAccountId = jtOrder["buyerAccountId"].ConvertToString();
            orderModel.buyerName = jtOrder["buyerName"].ConvertToString();
            orderModel.buyerUserId = jtOrder["buyerUserId"].ConvertToString();
            orderModel.createdStr = jtOrder["createdStr"].ConvertToString();
            orderModel.isRate = jtOrder["isRate"].ConvertToString();
            orderModel.orderStatus = jtOrder["orderStatus"].ConvertToString();
            orderModel.orderTags = jtOrder["orderTags"].ConvertToString();
            orderModel.payOrderId = jtOrder["payOrderId"].ConvertToString();
            orderModel.payTimeStr = jtOrder["payTimeStr"].ConvertToString();
            orderModel.platformPromotionAmount = jtOrder["platformPromotionAmount"].ConvertToString();
            orderModel.promotionAmount = jtOrder["promotionAmount"].ConvertToString();
            orderModel.receiveTimeStr = jtOrder["receiveTimeStr"].ConvertToString();
            orderModel.sellerAccountId = jtOrder["sellerAccountId"].ConvertToString();
            orderModel.sellerName = jtOrder["sellerName"].ConvertToString();
            orderModel.sellerUserId = jtOrder["sellerUserId"].ConvertToString();
            orderModel.shipExpense = jtOrder["shipExpense"].ConvertToString();
            orderModel.shipExpressId = jtOrder["shipExpressId"].ConvertToString();
            orderModel.shipExpressName = jtOrder["shipExpressName"].ConvertToString();
            orderModel.shipTimeStr = jtOrder["shipTimeStr"].ConvertToString();
            orderModel.shipType = jtOrder["shipType"].ConvertToString();
            orderModel.shopOrderId = jtOrder["shopOrderId"].ConvertToString();
            orderModel.shopOrderPrice = jtOrder["shopOrderPrice"].ConvertToString();
            orderModel.shopOrderType = jtOrder["shopOrderType"].ConvertToString();
            orderModel.shopPromotionAmount = jtOrder["shopPromotionAmount"].ConvertToString();
            orderModel.stageStatus = jtOrder["stageStatus"].ConvertToString();
            // The two comment fields are assigned only when present in the JSON; otherwise they
            // keep whatever default MogujieOrderInfo gives them.
            if (jtOrder["buyerComment"] != null) orderModel.buyerComment = jtOrder["buyerComment"].ConvertToString();
            if (jtOrder["sellerComment"] != null) orderModel.sellerComment = jtOrder["sellerComment"].ConvertToString();
            //收件人信息
            orderModel.consigneeInfo.receiverAddress = jtOrder["receiverAddress"].ConvertToString();
            orderModel.consigneeInfo.receiverArea = jtOrder["receiverArea"].ConvertToString();
            orderModel.consigneeInfo.receiverCity = jtOrder["receiverCity"].ConvertToString();
            orderModel.consigneeInfo.receiverMobile = jtOrder["receiverMobile"].ConvertToString();
            orderModel.consigneeInfo.receiverName = jtOrder["receiverName"].ConvertToString();
            orderModel.consigneeInfo.receiverPhone = jtOrder["receiverPhone"].ConvertToString();
            orderModel.consigneeInfo.receiverProvince = jtOrder["receiverProvince"].ConvertToString();
            orderModel.consigneeInfo.receiverZip = jtOrder["receiverZip"].ConvertToString();
            //订单详情
            foreach (var item in jtOrder["itemOrderInfos"])
            {
                // Each item is copied field by field as a string, and no numeric parsing happens
                // at this step.
                MogujieItemDetailInfo itemEx = new MogujieItemDetailInfo();
                itemEx.img = item["img"].ConvertToString();
                itemEx.imgUrl = item["imgUrl"].ConvertToString();
                itemEx.itemCode = item["itemCode"].ConvertToString();
                itemEx.itemId = item["itemId"].ConvertToString();
                itemEx.itemOrderId = item["itemOrderId"].ConvertToString();
                itemEx.nowPrice = item["nowPrice"].ConvertToString();
                itemEx.number = item["number"].ConvertToString();
                itemEx.orderStatus = item["orderStatus"].ConvertToString();
                itemEx.price = item["price"].ConvertToString();
                itemEx.refundStatus = item["refundStatus"].ConvertToString();
                itemEx.skuCode = item["skuCode"].ConvertToString();
                itemEx.skuId = item["skuId"].ConvertToString();
                itemEx.title = item["title"].ConvertToString();
                orderModel.itemOrderInfos.Add(itemEx);
            }
            #region 优惠设置
            // A promotion entry is added only when its amount converts to a value above zero, and
            // PromoPrice keeps the original string. For example, platformPromotionAmount "150"
            // adds one entry with PromoPrice "150", while "0" adds none.
            if (orderModel.platformPromotionAmount.ConvertToDecimal() > 0)
            {
                MogujiePromotion promotion = new MogujiePromotion();
                promotion.PromoName = "平台优惠(分)";
                promotion.PromoPrice = orderModel.platformPromotionAmount;
                orderModel.promotionInfo.Add(promotion);
            }
            if (orderModel.promotionAmount.ConvertToDecimal() > 0)
            {
                MogujiePromotion promotion = new MogujiePromotion();
                promotion.PromoName = "支付级优惠(分)";
                promotion.PromoPrice = orderModel.promotionAmount;
                orderModel.promotionInfo.Add(promotion);
            }
            if (orderModel.shopPromotionAmount.ConvertToDecimal() > 0)
            {
                MogujiePromotion promotion = new MogujiePromotion();
                promotion.PromoName = " 店铺优惠(分)";
                promotion.PromoPrice = orderModel.shopPromotionAmount;
                orderModel.promotionInfo.Add(promotion);
            }
            #endregion

            return orderModel;
        }

        /// <summary>
        /// Asks for page 1 with a page size of 1 only to read result.data.totalNum. A missing
        /// totalNum throws instead of defaulting to zero.
        /// </summary>
        private int GetOrderTotal(DateTime timeFrom, DateTime timeTo)
        {
            #region 获取订单列表
            string json = _apiClient.GetOrderList(timeFrom, timeTo, 1, 1);
            string errorMessage = GetErrorMsg(json);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                throw new Exception(errorMessage);
            }

            var jsonModel = JsonConvert.DeserializeObject(json) as JObject;

            if (jsonModel["result"]["data"]["totalNum"] == null)
            {
                throw new Exception("不包含结点“result.data.totalNum”");
            }

            int orderTotal = jsonModel["result"]["data"]["totalNum"].ConvertToInt();
            #endregion

            return orderTotal;
        }

        /// <summary>
        /// Returns an empty string when no problem is found, otherwise an error text. Each check
        /// assigns error in turn, so when several apply, the last one wins.
        /// </summary>
        private string GetErrorMsg(string Json)
        {
            string error = "";
            var jsonModel = JsonConvert.DeserializeObject(Json) as JObject;
            if (jsonModel["result"] == null)
            {
                error = "不包含结点“result”";
            }
            if (jsonModel["status"] == null)
            {
                error = "不包含结点“status”";
            }
            // The platform code text is produced when result.data converts to false and
            // status.code differs from "0000000". The message has the form code:msg.
            if (!jsonModel["result"]["data"].ConvertToBool() && jsonModel["status"]["code"].ConvertToString() != "0000000")
            {
                error = jsonModel["status"]["code"].ConvertToString() + ":" + jsonModel["status"]["msg"].ConvertToString();
            }

            return error;
        }
        #endregion

    }
}
