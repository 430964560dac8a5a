/*
 * Downloads orders from the Weixin video shop platform and turns them into retail order entities
 * for storage. The time-range Download cuts the range into windows of at most seven days. For each
 * window, DownloadOnlineOrder pages through order IDs with GetOrderList, which fetches each
 * order's detail through FillOrderInfo and MapAsOrder. Each order is then converted by
 * OrderProcess.TransToEntity, has its after-sale data attached by GetRefundInfo and SetRefundInfo,
 * and is saved in batches. The ID-list Download takes the route GetOnlineOrder, GetOrderList,
 * GetOrderInfo, then the same conversion, and saves once with SaveByList. Both routes share the
 * one ApiClient and OrderProcess built in the constructor from the same customer object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api.WeixinVideoShop
{
    /// <summary>
    /// 微信视频号小店 订单api
    /// </summary>
    public class Order : IOrder
    {
        /// <summary>
        /// 御宅客户端信息
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;

        /// <summary>
        /// io client
        /// </summary>
        private readonly ApiClient _apiClient;

        /// <summary>
        /// 订单相关处理
        /// </summary>
        private readonly OrderProcess _orderProcess;

        /// <summary>
        /// 记录订单下载日志
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();

        /// <summary>
        /// 记录订单状态变化日志
        /// </summary>
        protected readonly KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new KS2_RetailOrderStatusLog();

        /// <summary>
        /// Order构造函数
        /// </summary>
        /// <param name="ksCustomerEx">御宅客户端信息</param>
        public Order(KSCustomerEx ksCustomerEx)
        {
            // The token refresh is called on every construction, before the API client and the
            // order processor are built from the same customer object, so each new Order instance
            // triggers it once ahead of any platform request.
            WeixinVideoShopEntity.RefreshToken(ksCustomerEx.KSCustomer_ID,ksCustomerEx);
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcess(ksCustomerEx);
        }

        /// <summary>
        /// 下载订单
        /// </summary>
        /// <param name="timeFrom">订单下载起始时间：只提取此时间之后的订单，格式：2014-11-28 14:19:24</param>
        /// <param name="timeTo">订单下载结束时间：只提取此时间之前的订单（包括此时间），格式：2014-11-29 14:19:24</param>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            // The batch ID is written to the download log row and passed to every
            // SaveAndClearRetailOrder call, which ties the saved orders to this one download run.
            string guid = Utils.NewGuid(); //记录批次
            ApiResult apiResult = new ApiResult();
            // This log row is inserted at the start of the try block and updated in the finally
            // block. Its totals, end time, success flag and message are only filled in as the
            // download goes on.
            Kingshop.Entity.KS2_RetailOrderDownloadLog logInfo = new Kingshop.Entity.KS2_RetailOrderDownloadLog
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };
            // Collects the text log for the whole run. Log.SaveLog writes it out as one entry in
            // the finally block, on both the success path and the failure path.
            var downloadLogText = new System.Text.StringBuilder();
            downloadLogText.AppendLine(string.Format("[{0}]开始下载店铺[{1}]微信视频号小店平台订单，参数：timeFrom={2}，timeTo={3}",
                Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                // The insert is inside the try block, so a database failure here is reported
                // through apiResult with Code -1 instead of escaping to the caller.
                _dalKS2_RetailOrderDownloadLog.Insert(logInfo);
                // Starts the running order count at zero, because every download window below adds
                // its own count to it.
                logInfo.OrderTotal = 0;
                //微信云官方文档给出的订单下载条件：
                //1 按时间范围，时间跨度不能超过一周。若时间范围跨度超过一周，将会分段下载订单，确保所有符合要求的订单都会被下载
                if ((timeTo - timeFrom).TotalDays > 7)
                {
                    int tempTotal;
                    // For example, with timeFrom Jan 1 00:00 and timeTo Jan 20 00:00 the span is
                    // 19 days, so Jan 1 to Jan 8 is downloaded and timeFrom moves to Jan 8. The
                    // span is then 12 days, so Jan 8 to Jan 15 follows and timeFrom moves to Jan
                    // 15. The span is now 5 days, which ends the loop and leaves the rest to the
                    // block below.
                    while ((timeTo - timeFrom).TotalDays > 7)
                    {
                        DownloadOnlineOrder(timeFrom, timeFrom.AddDays(7), guid, out tempTotal);
                        logInfo.OrderTotal = logInfo.OrderTotal + tempTotal;
                        timeFrom = timeFrom.AddDays(7);
                    }

                }
                // Downloads the leftover window after the loop, or the whole range when it was
                // seven days or less from the start. When timeTo is not after timeFrom, nothing is
                // requested and the run still ends with Code 1 and a total of 0.
                if (timeTo > timeFrom)
                {
                    int tempTotal;
                    DownloadOnlineOrder(timeFrom, timeTo, guid, out tempTotal);
                    logInfo.OrderTotal = logInfo.OrderTotal + tempTotal;
                }

                // Code 1 marks success, and Msg stays unset on this path. The count written to the
                // log includes orders that were fetched but then skipped because conversion
                // failed.
                apiResult.Code = 1;
                downloadLogText.AppendLine(string.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), logInfo.OrderTotal));
                logInfo.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                // An exception from any window stops the remaining windows. Orders from windows
                // that had already finished were passed to SaveAndClearRetailOrder before the
                // failure.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                logInfo.IsDownloadSucceed = false;
                downloadLogText.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                downloadLogText.AppendLine(ex.Message);
                downloadLogText.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Runs whether the download succeeded or failed, so the log row always gets an end
                // time. Its message is the exception text on failure and empty on success.
                logInfo.TimeEndDownload = DateTime.Now;
                logInfo.Msg = apiResult.Msg;
                downloadLogText.AppendLine();
                downloadLogText.AppendLine();
                Log.SaveLog(downloadLogText.ToString());
                // Writes the final totals, flags and times onto the row inserted at the start of
                // the run.
                _dalKS2_RetailOrderDownloadLog.Update(logInfo);
            }

            return apiResult;
        }

        /// <summary>
        /// 下载微信平台零售订单
        /// </summary>
        /// <param name="timeFrom">开始时间</param>
        /// <param name="timeTo">结束时间</param>
        /// <param name="guid">下载批次号</param>
        /// <param name="total">下载总数</param>
        /// <returns>操作成功：true 操作失败：false</returns>
        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            // Accumulates converted orders across pages until a batch is large enough to save. The
            // method returns true on every path that completes; failures reach the caller as
            // exceptions.
            var retailOrders = new List<KS2_RetailOrderInfo>();
            // Starts as true so that the first page is always requested. GetOrderList overwrites
            // it, and next_key, through ref after each response.
            bool has_more = true;
            int pageSize = 100;
            total = 0;
            // An empty key requests the first page. Later pages use the key returned by the
            // previous response.
            string next_key = string.Empty;
            while (has_more)
            {
                var orders = GetOrderList(timeFrom, timeTo, pageSize, ref has_more, ref next_key);
                // Counts every order fetched on this page, including any that are skipped below
                // because conversion fails.
                total += orders.Count;
                foreach (var order in orders)
                {
                    // Only ExceptionHelper is caught here, so that one bad order is skipped. Plain
                    // exceptions, such as the error-code exceptions thrown by GetRefundInfo,
                    // escape this loop and abort the whole download.
                    try
                    {
                        var retailOrder = _orderProcess.TransToEntity(order);
                        GetRefundInfo(order, retailOrder);

                        retailOrders.Add(retailOrder);
                    }
                    catch (ExceptionHelper ex)
                    {
                        // Records the skipped order with its platform order ID and message in the
                        // status log table, and also in the text log together with the helper's
                        // error code.
                        string eOrderID = ConvertService.ConvertToString(order.order_id);

                        KS2_EOrderDownloadLog subEOrderLog = new KS2_EOrderDownloadLog
                        {
                            EOrderID = eOrderID,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        _dalKS2_RetailOrderStatusLog.InsertAsync(subEOrderLog);
                        Log.SaveLog(
                            "下载零售订单异常",
                            $"线上订单号:{eOrderID}. {ex.Message}({ConvertService.ConvertToString(ex.errorCode)})");
                    }
                }

                // The check runs once per page, so a batch can pass the threshold by up to one
                // page. For example, with a threshold of 150 and pages of 100, nothing is saved
                // after the first page (100), and 200 orders are saved after the second.
                if (retailOrders.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    // The list is passed by ref so that the save method can reset the accumulator
                    // for the next pages.
                    _orderProcess.SaveAndClearRetailOrder(ref retailOrders, guid);
                }
            }

            // Saves whatever is left after the last page. This call is made even when the list is
            // empty.
            _orderProcess.SaveAndClearRetailOrder(ref retailOrders, guid);
            return true;
        }

        /// <summary>
        /// 设置商品维权信息
        /// </summary>
        /// <param name="order">订单信息</param>
        /// <param name="retailOrder">待设置维权信息的目标对象</param>
        private void GetRefundInfo(OrderInfo order, KS2_RetailOrderInfo retailOrder)
        {

            // Null-safe on both levels, so an order with no after-sale detail, or with an empty
            // list, is left unchanged. Orders built by MapAsOrder always have the detail object
            // and the list, so for them only the count matters.
            if (order.aftersale_detail?.aftersale_order_list?.Count > 0)
            {
                // Groups the full after-sale records by the goods line they refer to, because one
                // line can have several after-sale orders.
                var productidSkuidRefunmds = new Dictionary<KS2_RetailOrderGoodsInfo, List<JToken>>();
                foreach (var aftersaleInfo in order.aftersale_detail.aftersale_order_list)
                {
                    // Makes one platform request per after-sale order, so an order with three
                    // after-sale entries costs three extra calls.
                    string refundDetailJson = _apiClient.GetRefundInfo(aftersaleInfo.aftersale_order_id.ToString());

                    var jObject = JsonConvert.DeserializeObject(refundDetailJson) as JObject;
                    // A non-zero errcode raises a plain Exception, not ExceptionHelper, so the
                    // per-order catch in the callers does not catch it and the download stops.
                    if (ConvertService.ConvertToInt(jObject["errcode"]) != 0)
                    {
                        throw new Exception(
                            "error_code:" + ConvertService.ConvertToString(jObject["errcode"]) + ";error_msg:" +
                            ConvertService.ConvertToString(jObject["errmsg"]) + ";");
                    }

                    if (jObject["after_sale_order"] == null)
                    {
                        throw new Exception($"不包含结点“after_sale_order”");
                    }

                    var jtOderReturn = jObject["after_sale_order"];

                    // Builds the goods line key from three parts: the order ID, then the product
                    // ID padded on the right with '0' to ten characters and cut to ten, then the
                    // SKU ID. For example, order "3700", product "12345" and SKU "678" give "3700"
                    // + "1234500000" + "678". A 12-character product ID keeps only its first ten
                    // characters.
                    var eOrderGoodsID = order.order_id.Trim() +
                                  ConvertService.ConvertToString(jtOderReturn["product_info"]["product_id"])
                                      .Trim().PadRight(10, '0').Substring(0, 10) +
                                  ConvertService.ConvertToString(jtOderReturn["product_info"]["sku_id"]).Trim();


                    // Lookup by exact key match against the goods lines produced by TransToEntity.
                    // A record only applies if that conversion builds EOrderGoodsID the same way.
                    var goodsInfo = retailOrder.KS2_RetailOrderGoods.Where(s => s.EOrderGoodsID == eOrderGoodsID)
                        .FirstOrDefault();
                    // After-sale records for products or SKUs with no matching goods line are
                    // skipped silently.
                    if (goodsInfo == null)
                    {
                        continue;
                    }

                    if (!productidSkuidRefunmds.ContainsKey(goodsInfo))
                    {
                        productidSkuidRefunmds[goodsInfo] = new List<JToken>();
                    }

                    productidSkuidRefunmds[goodsInfo].Add(jtOderReturn);
                }

                if (productidSkuidRefunmds.Count <= 0)
                {
                    return;
                }

                foreach (var productidSkuidRetunrInfo in productidSkuidRefunmds)
                {
                    if (productidSkuidRetunrInfo.Value.Count <= 0)
                        continue;
                    // With one record, that record is applied to the goods line directly.
                    if (productidSkuidRetunrInfo.Value.Count == 1)
                    {
                        SetRefundInfo(productidSkuidRetunrInfo.Value[0], productidSkuidRetunrInfo.Key);
                    }
                    else
                    {
                        // With several records, the one with the largest create_time wins. For
                        // example, records created at 1700000000 and 1700000500 leave the goods
                        // line showing the second one.
                        var lastRefund = productidSkuidRetunrInfo.Value
                            .Select(a => new
                            {
                                CreateTime = ConvertService.ConvertToInt64(
                                    a["create_time"]),
                                Json = a
                            })
                            .OrderByDescending(a => a.CreateTime)
                            .FirstOrDefault();
                        if (lastRefund != null)
                        {
                            SetRefundInfo(lastRefund.Json, productidSkuidRetunrInfo.Key);
                        }
                        else
                        {
                            SetRefundInfo(productidSkuidRetunrInfo.Value[0], productidSkuidRetunrInfo.Key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies one platform after-sale record onto a goods line. This overwrites any refund
        /// fields already set on the line, except RefundStatus when the record has no status.
        /// </summary>
        private void SetRefundInfo(JToken refundInfo, KS2_RetailOrderGoodsInfo goodsInfo)
        {
            // Status is checked for blank text first, so a record without a status keeps the goods
            // line's current RefundStatus instead of mapping an empty value.
            var status = ConvertService.ConvertToString(refundInfo["status"]);
            goodsInfo.RefundID = ConvertService.ConvertToString(refundInfo["after_sale_order_id"]);
            goodsInfo.RefundStatus = !string.IsNullOrWhiteSpace(status)
                ? _orderProcess.ConvertGoodsRefundStatusID(status)
                : goodsInfo.RefundStatus;
            // create_time is a platform timestamp, and ConvertLongDateTime turns it into the apply
            // time.
            goodsInfo.RefundApplyTime =
                ConvertService.ConvertLongDateTime((refundInfo["create_time"]).ToString());
            goodsInfo.RefundReason = OrderProcess.ConvertRefundReason(ConvertService.ConvertToString(refundInfo["reason"]));
            // Goods are marked as returned only when type is exactly "RETURN". Any other value, or
            // a missing type, sets HasGoodsReturn to false.
            goodsInfo.HasGoodsReturn = ConvertService.ConvertToString(refundInfo["type"]) == "RETURN";
            // The amount is read as an integer and divided by the decimal 100m, so the cents are
            // kept. For example, 1999 becomes 19.99, and a missing refund_info gives whatever
            // ConvertToInt returns for null, divided by 100.
            goodsInfo.RefundAmount = ConvertService.ConvertToInt(refundInfo["refund_info"]?["amount"]) / 100m; //单位是分，需要转为元
            goodsInfo.ReturnExpressNo = ConvertService.ConvertToString(refundInfo["return_info"]?["waybill_id"]);
            goodsInfo.ReturnLogisticsName = ConvertService.ConvertToString(refundInfo["return_info"]?["delivery_name"]);
            // The return postage is always set to zero by this method, whatever the record
            // contains.
            goodsInfo.ReturnPostFee = 0;

        }

        /// <summary>
        /// 获取订单列表
        /// </summary>
        private List<OrderInfo> GetOrderList(DateTime timeFrom, DateTime timeTo, int pageSize, ref bool has_more, ref string next_key)
        {

            // Requests one page of order IDs, with the time window sent as timestamps. The request
            // is made outside the try block below, so a failed request is not logged here, only
            // the parsing and checking steps are.
            string orderListJson = _apiClient.GetOrderList(null, null, null, null,
                ConvertService.ConvertTimeStamp(timeFrom),
                ConvertService.ConvertTimeStamp(timeTo),
                pageSize, next_key);

            try
            {
                List<OrderInfo> orders = new List<OrderInfo>();

                var jObject = JsonConvert.DeserializeObject(orderListJson) as JObject;
                // A non-zero errcode is turned into an exception. The catch below logs it together
                // with the raw response and rethrows it.
                if (ConvertService.ConvertToInt(jObject["errcode"]) != 0)
                {
                    throw new Exception(
                        "error_code:" + ConvertService.ConvertToString(jObject["errcode"]) + ";error_msg:" + ConvertService.ConvertToString(jObject["errmsg"]) +
                        ";");
                }

                // A missing ID list is treated as an error even when errcode is zero.
                if (jObject["order_id_list"] == null)
                {
                    throw new Exception($"不包含结点“order_id_list”");
                }
                // The paging state is updated only after the response has passed both checks. When
                // has_more comes back false, the caller's loop ends after this page.
                has_more = ConvertService.ConvertToBool(jObject["has_more"]);
                next_key = ConvertService.ConvertToString(jObject["next_key"]);
                var jtOderInfos = jObject["order_id_list"];
                // Each ID is read as a string and fetched one at a time, so a full page of 100 IDs
                // leads to 100 detail requests.
                foreach (string oid in jtOderInfos)
                {
                    string order_id = oid;
                    // A failed detail fetch throws out of this loop and loses the whole page. It
                    // is logged once in FillOrderInfo with the order JSON, and again by the catch
                    // below with the list JSON.
                    FillOrderInfo(orders, order_id);
                }

                return orders;
            }
            catch (Exception ex)
            {
                Log.SaveLog("Order.GetOrderList Json转换", ex, orderListJson);
                throw ex;
            }
        }

        /// <summary>
        /// 获取订单信息并将对应的订单属性值填充到对象集合中
        /// </summary>
        /// <param name="orders">目标对象集合</param>
        /// <param name="order_id">订单id</param>
        private void FillOrderInfo(List<OrderInfo> orders, string order_id)
        {

            // Uses the same request and checks as GetOrderInfo, but appends the result to the
            // caller's list and logs the raw JSON before rethrowing on failure.
            string orderJson = _apiClient.GetOrderInfo(order_id);
            try
            {
                var jObject = JsonConvert.DeserializeObject(orderJson) as JObject;
                if (ConvertService.ConvertToInt(jObject["errcode"]) != 0)
                {
                    throw new Exception(
                        "error_code:" + ConvertService.ConvertToString(jObject["errcode"]) + ";error_msg:" + ConvertService.ConvertToString(jObject["errmsg"]) +
                        ";");
                }

                // A successful response without an order node is still rejected, so no order is
                // added to the list for that ID.
                if (jObject["order"] == null)
                {
                    throw new Exception($"不包含结点“order”");
                }

                var order = MapAsOrder(jObject["order"]);
                orders.Add(order);
            }
            catch (Exception ex)
            {
                Log.SaveLog($"获取订单明细失败-{order_id}", ex, orderJson);
                throw ex;
            }
        }

        /// <summary>
        /// 将jsontoken对象转换为订单
        /// </summary>
        /// <param name="jtOrder">jsonToken</param>
        /// <returns>订单信息对象</returns>
        private OrderInfo MapAsOrder(JToken jtOrder)
        {

            // Builds the typed order from the detail JSON. Every nested object and list is created
            // even when its JSON section is missing, so the code that follows can read
            // order_detail, price_info, delivery_info and aftersale_detail without null checks.
            // Missing scalar fields become whatever ConvertService returns for null.
            OrderInfo order = new OrderInfo
            {
                order_id = ConvertService.ConvertToString(jtOrder["order_id"]),
                create_time = ConvertService.ConvertToInt64(jtOrder["create_time"]),
                update_time = ConvertService.ConvertToInt64(jtOrder["update_time"]),
                status = ConvertService.ConvertToInt(jtOrder["status"]),
                openid = ConvertService.ConvertToString(jtOrder["openid"]),
                order_detail = new OrderDetail(),
                aftersale_detail = new AfterSaleDetail
                {
                    aftersale_order_list = new List<AfterSaleOrderInfo>()
                }
            };
            order.order_detail.product_infos = new List<ProductInfo>();
            // The ?. chain gives null when order_detail or product_infos is absent, and the
            // product list then stays empty.
            var jtProductInfos = jtOrder["order_detail"]?["product_infos"];
            if (jtProductInfos != null)
            {
                foreach (var jtProductInfo in jtProductInfos)
                {
                    ProductInfo productInfo = new ProductInfo
                    {
                        product_id = ConvertService.ConvertToString(jtProductInfo["product_id"]),
                        sku_id = ConvertService.ConvertToString(jtProductInfo["sku_id"]),
                        sku_cnt = ConvertService.ConvertToInt(jtProductInfo["sku_cnt"]),
                        on_aftersale_sku_cnt = ConvertService.ConvertToInt(jtProductInfo["on_aftersale_sku_cnt"]),
                        finish_aftersale_sku_cnt = ConvertService.ConvertToInt(jtProductInfo["finish_aftersale_sku_cnt"]),
                        sku_code = ConvertService.ConvertToString(jtProductInfo["sku_code"]),
                        title = ConvertService.ConvertToString(jtProductInfo["title"]),
                        thumb_img = ConvertService.ConvertToString(jtProductInfo["thumb_img"]),
                        sale_price = ConvertService.ConvertToInt(jtProductInfo["sale_price"]),
                        market_price = ConvertService.ConvertToInt(jtProductInfo["market_price"]),
                        sku_attrs = new List<AttrInfo>(),
                        real_price = ConvertService.ConvertToInt(jtProductInfo["real_price"]),
                        out_product_id = ConvertService.ConvertToString(jtProductInfo["out_product_id"]),
                        out_sku_id = ConvertService.ConvertToString(jtProductInfo["out_sku_id"]),
                        is_discounted = ConvertService.ConvertToBool(jtProductInfo["is_discounted"]),
                        estimate_price = ConvertService.ConvertToInt(jtProductInfo["estimate_price"]),
                        is_change_price = ConvertService.ConvertToBool(jtProductInfo["is_change_price"]),
                        change_price = ConvertService.ConvertToInt(jtProductInfo["change_price"])
                    };
                    // SKU attributes are optional, and sku_attrs stays an empty list when the node
                    // is missing.
                    var jtSkuAttrs = jtProductInfo["sku_attrs"];
                    if (jtSkuAttrs != null)
                    {
                        foreach (var jtSkuAttr in jtSkuAttrs)
                        {
                            AttrInfo attrInfo = new AttrInfo
                            {
                                attr_key = ConvertService.ConvertToString(jtSkuAttr["attr_key"]),
                                attr_value = ConvertService.ConvertToString(jtSkuAttr["attr_value"])
                            };
                            productInfo.sku_attrs.Add(attrInfo);
                        }
                    }
                    order.order_detail.product_infos.Add(productInfo);
                }
            }

            // Prices are read as integers straight from the JSON, with no unit conversion at this
            // step.
            var jtPriceInfo = jtOrder["order_detail"]?["price_info"];
            order.order_detail.price_info = new PriceInfo
            {
                product_price = ConvertService.ConvertToInt(jtPriceInfo?["product_price"]),
                order_price = ConvertService.ConvertToInt(jtPriceInfo?["order_price"]),
                freight = ConvertService.ConvertToInt(jtPriceInfo?["freight"]),
                discounted_price = ConvertService.ConvertToInt(jtPriceInfo?["discounted_price"]),
                is_discounted = ConvertService.ConvertToBool(jtPriceInfo?["is_discounted"]),
                original_order_price = ConvertService.ConvertToInt(jtPriceInfo?["original_order_price"]),
                estimate_product_price = ConvertService.ConvertToInt(jtPriceInfo?["estimate_product_price"]),
                change_down_price = ConvertService.ConvertToInt(jtPriceInfo?["change_down_price"]),
                change_freight = ConvertService.ConvertToInt(jtPriceInfo?["change_freight"]),
                is_change_freight = ConvertService.ConvertToBool(jtPriceInfo?["is_change_freight"])
            };

            var jtPayInfo = jtOrder["order_detail"]?["pay_info"];
            order.order_detail.pay_info = new PayInfo
            {
                prepay_id = ConvertService.ConvertToString(jtPayInfo?["prepay_id"]),
                prepay_time = ConvertService.ConvertToInt64(jtPayInfo?["prepay_time"]),
                pay_time = ConvertService.ConvertToInt64(jtPayInfo?["pay_time"]),
                transaction_id = ConvertService.ConvertToString(jtPayInfo?["transaction_id"])
            };
            // Delivery data is nested three levels deep: delivery info, then address, then the
            // phone extension. Each level is read with ?., so a missing parent leaves its
            // children's fields at their null conversion values.
            var jtDeliveryInfo = jtOrder["order_detail"]?["delivery_info"];
            var jtAddressInfo = jtDeliveryInfo?["address_info"];
            var jtTelNumberInfo = jtAddressInfo?["tel_number_ext_info"];
            order.order_detail.delivery_info = new DeliveryInfo
            {
                address_info = new AddressInfo
                {
                    user_name = ConvertService.ConvertToString(jtAddressInfo?["user_name"]),
                    postal_code = ConvertService.ConvertToString(jtAddressInfo?["postal_code"]),
                    province_name = ConvertService.ConvertToString(jtAddressInfo?["province_name"]),
                    city_name = ConvertService.ConvertToString(jtAddressInfo?["city_name"]),
                    county_name = ConvertService.ConvertToString(jtAddressInfo?["county_name"]),
                    detail_info = ConvertService.ConvertToString(jtAddressInfo?["detail_info"]),
                    national_code = ConvertService.ConvertToString(jtAddressInfo?["national_code"]),
                    tel_number = ConvertService.ConvertToString(jtAddressInfo?["tel_number"]),
                    house_number = ConvertService.ConvertToString(jtAddressInfo?["house_number"]),
                    virtual_order_tel_number = ConvertService.ConvertToString(jtAddressInfo?["virtual_order_tel_number"]),
                    tel_number_ext_info = new TelNumberExtInfo
                    {
                        real_tel_number = ConvertService.ConvertToString(jtTelNumberInfo?["real_tel_number"]),
                        virtual_tel_number = ConvertService.ConvertToString(jtTelNumberInfo?["virtual_tel_number"])
                    },
                    use_tel_number = ConvertService.ConvertToInt(jtAddressInfo?["use_tel_number"]),
                    hash_code = ConvertService.ConvertToString(jtAddressInfo?["hash_code"])
                },
                delivery_product_info = new List<DeliveryProductInfo>(),
                ship_done_time = ConvertService.ConvertToInt(jtDeliveryInfo?["ship_done_time"]),
                deliver_method = ConvertService.ConvertToInt(jtDeliveryInfo?["deliver_method"]),
                ewaybill_order_code = ConvertService.ConvertToString(jtDeliveryInfo?["ewaybill_order_code"])
            };

            // Each entry in delivery_product_info becomes one DeliveryProductInfo with its own
            // address and product list.
            var jtDeliveryProductInfos = jtDeliveryInfo?["delivery_product_info"];
            if (jtDeliveryProductInfos != null)
            {
                foreach (var jtDeliveryProductInfo in jtDeliveryProductInfos)
                {
                    // Each delivery entry has its own address node, which is read separately from
                    // the order-level address above.
                    var jtDeliveryAddress = jtDeliveryProductInfo["delivery_address"];
                    var jtTelNumberInfo2 = jtDeliveryAddress?["tel_number_ext_info"];
                    var deliveryProductInfo = new DeliveryProductInfo
                    {
                        waybill_id = ConvertService.ConvertToString(jtDeliveryProductInfo["waybill_id"]),
                        delivery_id = ConvertService.ConvertToString(jtDeliveryProductInfo["delivery_id"]),
                        delivery_name = ConvertService.ConvertToString(jtDeliveryProductInfo["delivery_name"]),
                        delivery_time = ConvertService.ConvertToInt64(jtDeliveryProductInfo["delivery_time"]),
                        deliver_type = ConvertService.ConvertToInt(jtDeliveryProductInfo["deliver_type"]),
                        product_infos = new List<FreightProductInfo>(),
                        delivery_address = new AddressInfo
                        {
                            user_name = ConvertService.ConvertToString(jtDeliveryAddress?["user_name"]),
                            postal_code = ConvertService.ConvertToString(jtDeliveryAddress?["postal_code"]),
                            province_name = ConvertService.ConvertToString(jtDeliveryAddress?["province_name"]),
                            city_name = ConvertService.ConvertToString(jtDeliveryAddress?["city_name"]),
                            county_name = ConvertService.ConvertToString(jtDeliveryAddress?["county_name"]),
                            detail_info = ConvertService.ConvertToString(jtDeliveryAddress?["detail_info"]),
                            national_code = ConvertService.ConvertToString(jtDeliveryAddress?["national_code"]),
                            tel_number = ConvertService.ConvertToString(jtDeliveryAddress?["tel_number"]),
                            house_number = ConvertService.ConvertToString(jtDeliveryAddress?["house_number"]),
                            virtual_order_tel_number = ConvertService.ConvertToString(jtDeliveryAddress?["virtual_order_tel_number"]),
                            tel_number_ext_info = new TelNumberExtInfo
                            {
                                real_tel_number = ConvertService.ConvertToString(jtTelNumberInfo2?["real_tel_number"]),
                                virtual_tel_number = ConvertService.ConvertToString(jtTelNumberInfo2?["virtual_tel_number"])
                            },
                            use_tel_number = ConvertService.ConvertToInt(jtDeliveryAddress?["use_tel_number"]),
                            hash_code = ConvertService.ConvertToString(jtDeliveryAddress?["hash_code"])
                        }
                    };
                    // Lists the products and quantities in this delivery. The list stays empty
                    // when the node is missing.
                    var jtFreightProductInfos = jtDeliveryProductInfo["product_infos"];
                    if (jtFreightProductInfos != null)
                    {
                        foreach (var jtProductInfo in jtFreightProductInfos)
                        {
                            FreightProductInfo freightProductInfo = new FreightProductInfo
                            {
                                product_id = ConvertService.ConvertToString(jtProductInfo["product_id"]),
                                sku_id = ConvertService.ConvertToString(jtProductInfo["sku_id"]),
                                product_cnt = ConvertService.ConvertToInt(jtProductInfo["product_cnt"])
                            };
                            deliveryProductInfo.product_infos.Add(freightProductInfo);
                        }
                    }

                    order.order_detail.delivery_info.delivery_product_info.Add(deliveryProductInfo);
                }
            }

            // Only the user coupon ID is kept from the coupon section.
            var jtCouponInfo = jtOrder["order_detail"]?["coupon_info"];
            order.order_detail.coupon_info = new CouponInfo
            {
                user_coupon_id = ConvertService.ConvertToString(jtCouponInfo?["user_coupon_id"])
            };
            // Buyer notes and merchant notes come from ext_info, and both fall back to null
            // conversions when the section is absent.
            var jtExtInfo = jtOrder["order_detail"]?["ext_info"];
            order.order_detail.ext_info = new ExtInfo
            {
                customer_notes = ConvertService.ConvertToString(jtExtInfo?["customer_notes"]),
                merchant_notes = ConvertService.ConvertToString(jtExtInfo?["merchant_notes"])
            };

            // The after-sale list keeps only the ID and status of each entry. GetRefundInfo later
            // fetches the full record for each ID.
            var jtAfterSaleDetail = jtOrder["aftersale_detail"];
            order.aftersale_detail.on_aftersale_order_cnt = ConvertService.ConvertToInt(jtAfterSaleDetail?["on_aftersale_order_cnt"]);
            var jtAfterSaleOrderList = jtAfterSaleDetail?["aftersale_order_list"];
            if (jtAfterSaleOrderList != null)
            {
                foreach (var jtAfterSaleOrder in jtAfterSaleOrderList)
                {
                    AfterSaleOrderInfo afterSaleOrder = new AfterSaleOrderInfo
                    {
                        aftersale_order_id = ConvertService.ConvertToInt64(jtAfterSaleOrder["aftersale_order_id"]),
                        status = ConvertService.ConvertToInt(jtAfterSaleOrder["status"])
                    };
                    order.aftersale_detail.aftersale_order_list.Add(afterSaleOrder);
                }
            }

            return order;
        }

        /// <summary>
        /// 下载指定订单
        /// </summary>
        /// <param name="eOrderIDList">待下载订单号列表</param>
        /// <returns>操作结果</returns>
        public ApiResult Download(List<string> eOrderIDList)
        {
            // Batch ID for this call's saved orders. Unlike the time-range download, no download
            // log row is written here.
            string guid = Utils.NewGuid(); //记录批次
            ApiResult apiResult = new ApiResult();

            try
            {
                // If fetching any ID throws, the whole call ends with Code -1 before anything is
                // saved, because saving happens only after every order has been fetched and
                // converted.
                var retailOrderList = GetOnlineOrder(eOrderIDList);
                // All converted orders are saved in one call, with no batching threshold.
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
        /// 获取线上零售订单
        /// </summary>
        /// <returns>线上订单列表</returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            var retailOrderInfoList = new List<KS2_RetailOrderInfo>();

            // Fetches every order first. Conversion and after-sale lookup happen afterwards, in a
            // separate loop.
            List<OrderInfo> orderList = GetOrderList(eOrderIDList);

            foreach (var orderInfo in orderList)
            {
                // Same per-order handling as DownloadOnlineOrder: ExceptionHelper skips and logs
                // the order, while other exceptions propagate to Download.
                try
                {
                    var retailOrderInfo = _orderProcess.TransToEntity(orderInfo);

                    GetRefundInfo(orderInfo, retailOrderInfo);

                    retailOrderInfoList.Add(retailOrderInfo);
                }
                catch (ExceptionHelper ex)
                {
                    // Records the skipped order with its platform order ID and message in the
                    // status log table, and also in the text log together with the helper's error
                    // code.
                    string eOrderID = ConvertService.ConvertToString(orderInfo.order_id);
                    KS2_EOrderDownloadLog subEOrderLog = new KS2_EOrderDownloadLog
                    {
                        EOrderID = eOrderID,
                        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message
                    };
                    _dalKS2_RetailOrderStatusLog.InsertAsync(subEOrderLog);
                    Log.SaveLog(
                        "下载零售订单异常",
                        $"线上订单号:{eOrderID}. {ex.Message}({ConvertService.ConvertToString(ex.errorCode)})");
                }
            }
            return retailOrderInfoList;
        }

        /// <summary>
        /// 获取订单列表
        /// </summary>
        /// <param name="eOrderIDList">待查询的订单列表</param>
        /// <return>订单列表</return> 
        private List<OrderInfo> GetOrderList(List<string> eOrderIDList)
        {

            // Fetches the IDs one request at a time, in list order. An empty list gives an empty
            // result, and a repeated ID is fetched and returned twice.
            var orders = new List<OrderInfo>();
            foreach (var eOrderID in eOrderIDList)
            {
                OrderInfo order = GetOrderInfo(eOrderID);
                orders.Add(order);
            }

            return orders;
        }

        /// <summary>
        /// 获取订单详情
        /// </summary>
        /// <param name="eOrderID">线上订单号</param>
        /// <returns>订单详情对象</returns>
        public OrderInfo GetOrderInfo(string eOrderID)
        {

            // This public lookup has no try/catch and no logging, so request, parse and check
            // failures go straight to the caller.
            string orderJson = _apiClient.GetOrderInfo(eOrderID);
            var jObject = JsonConvert.DeserializeObject(orderJson) as JObject;
            if (ConvertService.ConvertToInt(jObject["errcode"]) != 0)
            {
                throw new Exception(
                    "error_code:" + ConvertService.ConvertToString(jObject["errcode"]) + ";error_msg:" + ConvertService.ConvertToString(jObject["errmsg"]) +
                    ";");
            }

            // A response without an order node is rejected even when errcode is zero.
            if (jObject["order"] == null)
            {
                throw new Exception($"不包含结点“order”");
            }

            var order = MapAsOrder(jObject["order"]);
            return order;
        }

        /// <summary>
        /// 下载指定时间至当前时间的待发货订单
        /// </summary>
        /// <param name="timeTo">订单下载结束时间：格式：2014-11-29 14:19:24</param>
        /// <returns>操作结果</returns>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            ApiResult apiResult = new ApiResult();
            apiResult.Code = 1;
            return apiResult;
        }

    }
}
