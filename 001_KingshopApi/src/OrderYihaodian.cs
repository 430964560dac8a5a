/*
 * Downloads one store's orders from the platform API and hands them, tagged with a fresh GUID, to
 * OrderProcessYihaodian.SaveByList for saving. Orders can be requested by a list of online order
 * IDs or by a time range. A time range is split into windows of at most about 15 days, and each
 * window is paged 100 orders at a time to collect order codes. In both cases the collected
 * entities start with only EOrderID set and are then filled by detail requests of up to 50 IDs
 * each, which set header fields and append goods lines. A time-range download also writes a
 * download-log row before fetching and updates it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CommonExtend;
using Kingshop.Api.Yihaodian;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Kingshop.IApi;
using System.Linq;

/*
 * 配送状态(ORDER_WAIT_PAY 待付款 ORDER_PAYED(已付款)订单已完成支付ORDER_WAIT_SEND(已发货)商家已发货 ORDER_ON_SENDING(送货中)订单送货中ORDER_RECEIVED(正在风险审核，状态应该为已完成)商家、厂商、用户、一号店系统点击确认收货, ORDER_FINISH(售后质保期结束状态是送货完成)ORDER_FINISH订单完成(超过售后期后会被置为‘订单完成’状态),ORDER_CANCEL 客户取消
 */
namespace Kingshop.Api
{
    /// <summary>
    /// 一号店
    /// </summary>
    public class OrderYihaodian : IOrder
    {
        /// <summary>
        /// Store settings: its ID, warehouse, logistics and platform values are stamped on every
        /// filled order, and it is shared with the API client and the order processor.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Download-log table for time-range runs: one row is inserted at the start of a run and
        /// the same entity is updated when the run ends.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        private readonly ApiClient _apiClient;
        private readonly OrderProcessYihaodian _orderProcess;
        /// <summary>
        /// Receives a per-order log entry whenever filling one order's header throws
        /// ExceptionHelper and that order is dropped.
        /// </summary>
        protected readonly KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new KS2_RetailOrderStatusLog();

        public OrderYihaodian(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessYihaodian(ksCustomerEx);
        }

        /// <summary>
        /// 根据线上订单号下载
        /// </summary>
        /// <param name="eOrderIDList"></param>
        /// <returns></returns>
        public ApiResult Download(List<string> eOrderIDList)
        {
            // The GUID tags this batch for SaveByList; an ID download writes no download-log row.
            string onceSign = Utils.NewGuid();
            var ar = new ApiResult();
            try
            {
                // IDs missing from the detail response keep only EOrderID and are still passed to
                // SaveByList.
                List<KS2_RetailOrderInfo> olist = GetOnlineOrder(eOrderIDList);
                //下载成功，保存到零售订单以及零售订单二级表
                _orderProcess.SaveByList(olist, onceSign);
                // Code is 1 on success and -1 on failure; the exception is logged and returned in
                // Msg, not rethrown.
                ar.Code = 1;
            }
            catch (Exception ex)
            {
                ar.Code = -1;
                ar.Msg = ex.Message;
                Log.SaveLog("线上订单下载", ex);
            }
            return ar;
        }

        /// <summary>
        /// 根据时间下载线上订单信息
        /// </summary>
        /// <param name="timeFrom">起始时间</param>
        /// <param name="timeTo">结束时间</param>
        /// <returns></returns>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            string onceSign = Utils.NewGuid();
            var ar = new ApiResult();
            // The log row shares the onceSign GUID that is later passed to SaveByList.
            var kdo = new Kingshop.Entity.KS2_RetailOrderDownloadLog
                          {
                              GUID = onceSign,
                              KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                              TimeFrom = timeFrom,
                              TimeTo = timeTo,
                              TimeStartDownload = DateTime.Now
                          };
            var sb = new StringBuilder();
            // The text log is built in sb through the whole run and written once, in finally.
            sb.AppendLine(string.Format("[{0}]开始下载店铺[{1}]一号店平台订单，参数：timeFrom={2}，timeTo={3}",Utils.DateTimeNowString(),_ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                // The row is inserted inside try, so a failed insert is caught like any other
                // failure.
                _dalKS2_RetailOrderDownloadLog.Insert(kdo);

                List<KS2_RetailOrderInfo> olist = GetOnlineOrder(timeFrom, timeTo);
                // Counted after goods filling, so orders dropped during detail mapping are
                // excluded from OrderTotal.
                kdo.OrderTotal = olist.Count;

                sb.AppendLine(string.Format("[{0}]共获取{1}个线上订单",Utils.DateTimeNowString(),kdo.OrderTotal.ToString()));

                //下载成功，保存到零售订单以及零售订单二级表
                _orderProcess.SaveByList(olist, onceSign);
                ar.Code = 1;

                // Set only after SaveByList returns without throwing.
                kdo.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                ar.Code = -1;
                ar.Msg = ex.Message;
                kdo.IsDownloadSucceed = false;

                sb.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Msg copies ar.Msg, which this method sets only in the catch block.
                kdo.TimeEndDownload = DateTime.Now;
                kdo.Msg = ar.Msg;
                sb.AppendLine();
                sb.AppendLine();

                // The text log and the row update run on success and on failure.
                Log.SaveLog(sb.ToString());
                _dalKS2_RetailOrderDownloadLog.Update(kdo);
            }
            return ar;
        }

        /// <summary>
        /// Does nothing for this platform; it always reports Code 1, and timeTo is unused.
        /// </summary>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            var ar = new ApiResult();
            ar.Code = 1;
            return ar;
        }

        #region 私有方法

        /// <summary>
        /// 按时间下载（按15天分段）
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(DateTime timeFrom, DateTime timeTo)
        {
            var rtnList = new List<KS2_RetailOrderInfo>();

            // The split works on whole days. For day 0 to day 40: 40>15 fetches [0,15]; 25>15
            // fetches [15,30]; 10 is not >15, so [30,40] is fetched below. A span of 15 days 23
            // hours has Days=15 and is fetched as one window. If timeTo precedes timeFrom, Days is
            // negative and a single call is made.
            while ((timeTo - timeFrom).Days > 15)
            {
                DateTime timeTemp = timeFrom.AddDays(15);
                List<KS2_RetailOrderInfo> temp = GetOnlineOrderLimitedTime(timeFrom, timeTemp);
                if (temp.Count > 0)
                {
                    rtnList.AddRange(temp);
                }
                // The end of one window becomes the start of the next, so each boundary instant is
                // sent in two adjacent requests.
                timeFrom = timeTemp;
            }

            List<KS2_RetailOrderInfo> t = GetOnlineOrderLimitedTime(timeFrom, timeTo);
            if (t.Count > 0)
            {
                rtnList.AddRange(t);
            }

            return rtnList;
        }

        /// <summary>
        /// 按时间下载（最长15天）
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrderLimitedTime(DateTime timeFrom, DateTime timeTo)
        {
            var rtnList = new List<KS2_RetailOrderInfo>();
            // All seven statuses are requested, so paid, shipped, finished and cancelled orders
            // are all downloaded.
            const string orderStatusList = "ORDER_WAIT_PAY,ORDER_PAYED,ORDER_WAIT_SEND,ORDER_ON_SENDING,ORDER_RECEIVED,ORDER_FINISH,ORDER_CANCEL";

            int page = 1;
            const int pageSize = 100;
            while (true)
            {
                int total;
                string jsonStr = _apiClient.GetOrderList(timeFrom, timeTo, orderStatusList, page, pageSize);
                // Appends this page's order codes to rtnList and reads the response's totalCount
                // into total.
                MapJsonToRetailOrderInfo(jsonStr, ref rtnList, out total);
                // Stops once the requested pages cover total. With total=250: page 1 gives
                // 100<250, page 2 gives 200<250, page 3 gives 300>=250 and stops. With total 0 it
                // stops after the first request.
                if (page * pageSize >= total)
                {
                    break;
                }
                page++;
            }

            // Details are fetched once per window, after all of its pages are read.
            FillRetailOrderGoods(ref rtnList);

            return rtnList;
        }

        /// <summary>
        /// Builds entities holding only the given IDs; the detail requests below fill them.
        /// </summary>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            var rtnList = new List<KS2_RetailOrderInfo>();
            foreach (string oid in eOrderIDList)
            {
                var oInfo = new KS2_RetailOrderInfo {EOrderID = oid};
                rtnList.Add(oInfo);
            }

            FillRetailOrderGoods(ref rtnList);

            return rtnList;
        }

        /// <summary>
        /// Joins the IDs into comma-separated chunks of 50 and requests details per chunk. With 120
        /// orders the chunks hold 50, 50 and 20 IDs. With exactly 50, i=49 meets both conditions
        /// but the chunk is added only once.
        /// </summary>
        private void FillRetailOrderGoods(ref List<KS2_RetailOrderInfo> list)
        {
            if (list == null || list.Count == 0)
            {
                return;
            }

            var sb = new StringBuilder();
            var orderIDS = new List<string>();
            for (int i = 0; i < list.Count; i++)
            {
                if (sb.Length > 0)
                {
                    sb.Append(",");
                }
                sb.Append(list[i].EOrderID);
                if (i == list.Count - 1 || ((i + 1) % 50) == 0)
                {
                    orderIDS.Add(sb.ToString());
                    // Clearing the buffer makes the next chunk start without a leading comma,
                    // because the comma is added only when sb is not empty.
                    sb.Length = 0;
                }
            }

            foreach (string ids in orderIDS)
            {
                string jsonStr = _apiClient.GetOrderGoodsList(ids);
                // Each response fills matching entries in list and may remove entries whose
                // mapping failed.
                MapJsonToRetailOrderGoodsInfo(jsonStr, ref list);
            }
        }

        #region 将Json数据匹配到零售订单实体

        /// <summary>
        /// Adds one entity per returned order, setting only EOrderID from orderCode, and reports
        /// the response's totalCount in total.
        /// </summary>
        private void MapJsonToRetailOrderInfo(string jsonStr, ref List<KS2_RetailOrderInfo> list, out int total)
        {
            try
            {
                var jo = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonStr) as Newtonsoft.Json.Linq.JObject;

                if (jo["response"] == null)
                {
                    throw new Exception("不包含节点“response”");
                }

                if (jo["response"]["errorCount"] == null)
                {
                    throw new Exception("不包含节点“response.errorCount”");
                }

                // An errorCount above zero is accepted only when the raw JSON contains the
                // not_found code. That case still needs totalCount and normally yields no orders.
                if (ConvertService.ConvertToInt(jo["response"]["errorCount"].ToString()) > 0 && !jsonStr.Contains("yhd.orders.get.not_found"))
                {
                    throw new Exception("将Json数据匹配到实体，errorCount大于零。");
                }
                if (jo["response"]["totalCount"] == null)
                {
                    throw new Exception("不包含节点“response.totalCount”");
                }
                // total is assigned on every path that returns normally; when an exception is
                // thrown it propagates and total is never read.
                total = ConvertService.ConvertToInt(jo["response"]["totalCount"].ToString());
                if (total == 0)
                {
                    // A zero totalCount returns before orderList is checked, so an empty page
                    // needs no list node.
                    return;
                }

                if (jo["response"]["orderList"] == null)
                {
                    throw new Exception("不包含节点“response.orderList”");
                }

                if (jo["response"]["orderList"]["order"] == null)
                {
                    throw new Exception("不包含节点“response.orderList.order”");
                }

                Newtonsoft.Json.Linq.JToken jt = jo["response"]["orderList"]["order"];
                foreach (Newtonsoft.Json.Linq.JToken item in jt)
                {
                    var info = new KS2_RetailOrderInfo {EOrderID = ConvertService.ConvertToString(item["orderCode"])};
                    list.Add(info);
                }
            }
            catch (Exception ex)
            {
                // Logs the raw JSON and rethrows, which fails the whole download.
                Log.SaveLog("将Json数据匹配到实体", ex, jsonStr);
                throw;
            }
        }

        /// <summary>
        /// 将Json数据匹配到零售订单二级表实体
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="list"></param>
        private void MapJsonToRetailOrderGoodsInfo(string jsonStr, ref List<KS2_RetailOrderInfo> list)
        {
            try
            {
                var jo = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonStr) as Newtonsoft.Json.Linq.JObject;

                #region 校验

                if (jo["response"] == null)
                {
                    throw new Exception("不包含节点“response”");
                }

                if (jo["response"]["errorCount"] == null)
                {
                    throw new Exception("不包含节点“response.errorCount”");
                }

                // Unlike the order-list parser, any errorCount above zero fails here, including a
                // not-found result.
                if (ConvertService.ConvertToInt(jo["response"]["errorCount"].ToString()) > 0)
                {
                    throw new Exception("将Json数据匹配到零售订单二级表实体，errorCount大于零。");
                }
                if (jo["response"]["totalCount"] == null)
                {
                    throw new Exception("不包含节点“response.totalCount”");
                }
                // A zero totalCount leaves the entities in this chunk with only EOrderID set.
                int total = ConvertService.ConvertToInt(jo["response"]["totalCount"].ToString());
                if (total == 0)
                {
                    return;
                }

                if (jo["response"]["orderInfoList"] == null)
                {
                    throw new Exception("不包含节点“response.orderInfoList”");
                }
                if (jo["response"]["orderInfoList"]["orderInfo"] == null)
                {
                    throw new Exception("不包含节点“response.orderInfoList.orderInfo”");
                }

                #endregion

                Newtonsoft.Json.Linq.JToken jt = jo["response"]["orderInfoList"]["orderInfo"];
                foreach (Newtonsoft.Json.Linq.JToken item in jt)
                {
                    // A missing node in any single order throws and fails the whole chunk.
                    if (item["orderDetail"] == null)
                    {
                        throw new Exception("不包含节点“orderDetail”：" + item.ToString());
                    }
                    if (item["orderItemList"] == null)
                    {
                        throw new Exception("不包含节点“orderItemList”：" + item.ToString());
                    }
                    if (item["orderItemList"]["orderItem"] == null)
                    {
                        throw new Exception("不包含节点“orderItemList.orderItem”：" + item.ToString());
                    }

                    Newtonsoft.Json.Linq.JToken jtDetail = item["orderDetail"];
                    Newtonsoft.Json.Linq.JToken jtItem = item["orderItemList"]["orderItem"];

                    //获取Info
                    string eOrderID = ConvertService.ConvertToString(jtDetail["orderCode"]);
                    // Matched by EOrderID; Find returns the first match, so if an ID appears twice
                    // only its first entity is filled.
                    KS2_RetailOrderInfo orderInfo = list.Find(m => m.EOrderID == eOrderID);
                    try
                    {
                        if (orderInfo == null)
                        {
                            // ArgumentOutOfRangeException is not the ExceptionHelper caught below,
                            // so it reaches the outer catch, which logs and rethrows.
                            throw new ArgumentOutOfRangeException("list", string.Format("缓存实体集合里不包含线上订单：‘{0}’", eOrderID));
                        }

                        if (orderInfo != null)
                        {
                            // Store-level values come from the customer settings rather than from
                            // the response.
                            orderInfo.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
                            orderInfo.Warehouse_No = _ksCustomerEx.Warehouse_No;
                            orderInfo.LogisticsID = _ksCustomerEx.LogisticsID;
                            orderInfo.PlatformID = _ksCustomerEx.PlatformID;
                            orderInfo.AlipayTradeNo = string.Empty;
                            // BuyerNo is set from the receiver name, the same field as
                            // ReceiverName.
                            orderInfo.BuyerNo = ConvertService.ConvertToString(jtDetail["goodReceiverName"]);
                            orderInfo.BuyerRemark = ConvertService.ConvertToString(jtDetail["deliveryRemark"]);
                            orderInfo.PaymentAmount = ConvertService.ConvertToDecimal(ConvertService.ConvertToString(jtDetail["realAmount"]));
                            orderInfo.OrderStatusID = _orderProcess.ConvertOrderStatusID(ConvertService.ConvertToString(jtDetail["orderStatus"]));
                            orderInfo.SellerRemark = string.Empty;
                            orderInfo.Modi_Date = ConvertService.ConvertToDateTime(ConvertService.ConvertToString(jtDetail["updateTime"]));
                            orderInfo.PostFee = ConvertService.ConvertToDecimal(ConvertService.ConvertToString(jtDetail["orderDeliveryFee"]));
                            orderInfo.ReceiverName = ConvertService.ConvertToString(jtDetail["goodReceiverName"]);
                            orderInfo.ReceiverState = ConvertService.ConvertToString(jtDetail["goodReceiverProvince"]);
                            orderInfo.ReceiverCity = ConvertService.ConvertToString(jtDetail["goodReceiverCity"]);
                            orderInfo.ReceiverDistrict = ConvertService.ConvertToString(jtDetail["goodReceiverCounty"]);
                            orderInfo.ReceiverAddress = ConvertService.ConvertToString(jtDetail["goodReceiverAddress"]);
                            orderInfo.ReceiverZip = ConvertService.ConvertToString(jtDetail["goodReceiverPostCode"]);
                            orderInfo.ReceiverMobile = ConvertService.ConvertToString(jtDetail["goodReceiverMoblie"]);
                            orderInfo.ReceiverPhone = ConvertService.ConvertToString(jtDetail["goodReceiverPhone"]);
                            orderInfo.BuyerAlipayNo = string.Empty;
                            orderInfo.BuyerEmail = string.Empty;
                            orderInfo.SellerAlipayNo = string.Empty;
                            orderInfo.SellerFlag = 0;
                            // Payment type and invoice type are fixed for every order. Only the
                            // note type depends on the response.
                            orderInfo.PaymentTypeID = (int) PaymentTypeEx.OnlineBanking;
                            orderInfo.InvoiceTypeID = (int) InvoiceTypeEx.None;
                            orderInfo.NoteTypeID = _orderProcess.ConvertNoteType(ConvertService.ConvertToString(jtDetail["orderNeedInvoice"]));
                            // Invoice title and content are read only when the order needs an
                            // invoice.
                            if (orderInfo.NoteTypeID != (int) NoteTypeEx.None)
                            {
                                orderInfo.InvoiceTitle = ConvertService.ConvertToString(jtDetail["invoiceTitle"]);
                                orderInfo.InvoiceContent = ConvertService.ConvertToString(jtDetail["invoiceContent"]);
                            }

                            orderInfo.RetailOrderDate = ConvertService.ConvertToDateTime(ConvertService.ConvertToString(jtDetail["orderCreateTime"]));
                            orderInfo.SendTime = ConvertService.ConvertToDateTime(ConvertService.ConvertToString(jtDetail["deliveryDate"]));
                            orderInfo.PayTime = ConvertService.ConvertToDateTime(ConvertService.ConvertToString(jtDetail["orderPaymentConfirmDate"]));
                            orderInfo.FinishTime = ConvertService.ConvertToDateTime(ConvertService.ConvertToString(jtDetail["receiveDate"]));
                        }
                    }
                    catch (Kingshop.Entity.ExceptionHelper ex)
                    {
                        // An ExceptionHelper raised while filling the header drops only this
                        // order. It is logged to the table and the text log, removed from the
                        // caller's list and its goods lines are skipped, so the rest of the chunk
                        // goes on.
                        string eorderidTemp = ConvertService.ConvertToString(eOrderID);
                        var olog = new KS2_EOrderDownloadLog
                                       {
                                           EOrderID = eorderidTemp,
                                           KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                                           CreatedTime = DateTime.Now,
                                           Msg = ex.Message
                                       };
                        _dalKS2_RetailOrderStatusLog.InsertAsync(olog);
                        Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eorderidTemp, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                        // Removing the order from the shared list keeps it out of SaveByList and
                        // out of OrderTotal.
                        list.Remove(orderInfo);
                        continue;
                    }

                    //获取二级表
                    foreach (Newtonsoft.Json.Linq.JToken jt_dt in jtItem)
                    {
                        // One goods line per orderItem. WebGoodsName and SkuPropertiesName both
                        // take productCName, and BarCode takes outerId.
                        var scInfo = new KS2_RetailOrderGoodsInfo
                                         {
                                             TotalFee = decimal.Round(ConvertService.ConvertToDecimal(ConvertService.ConvertToString(jt_dt["orderItemAmount"])), 2),
                                             WebGoodsName = ConvertService.ConvertToString(jt_dt["productCName"]),
                                             BarCode = ConvertService.ConvertToString(jt_dt["outerId"]),
                                             Quantity = ConvertService.ConvertToInt(ConvertService.ConvertToString(jt_dt["orderItemNum"])),
                                             SkuPropertiesName = ConvertService.ConvertToString(jt_dt["productCName"]),
                                             UnitPrice = ConvertService.ConvertToDecimal(ConvertService.ConvertToString(jt_dt["originalPrice"])),
                                             DiscountPrice = ConvertService.ConvertToDecimal(ConvertService.ConvertToString(jt_dt["orderItemPrice"])),
                                         };
                        // Discount is the sold price over the original price: 85 over 100 gives
                        // 0.85. With banker's rounding 0.125 gives 0.12. A zero original price
                        // leaves Discount at its default, avoiding division by zero.
                        if (scInfo.UnitPrice != 0)
                        {
                            scInfo.Discount = Math.Round(scInfo.DiscountPrice / scInfo.UnitPrice, 2, MidpointRounding.ToEven);
                        }
                        scInfo.RefundID = string.Empty;
                        scInfo.RefundStatus = string.Empty;
                        // Lines are appended to the entity matched above, so they go with it into
                        // SaveByList.
                        orderInfo.KS2_RetailOrderGoods.Add(scInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the raw JSON of the chunk and rethrows, so the whole download fails.
                Log.SaveLog("将Json数据匹配到零售订单二级表实体", ex, jsonStr);
                throw;
            }
        }
        #endregion

        #endregion
    }
}
