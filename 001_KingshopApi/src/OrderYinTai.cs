/*
 * Downloads a shop's orders from the platform API behind ApiClient, turns the JSON replies into
 * OrderInfo and OrderGoodsInfo objects, and hands them to OrderProcessYinTai to build
 * KS2_RetailOrderInfo entities and save them. The time-range Download wraps DownloadOnlineOrder in
 * a download-log row: the row is inserted first and updated in a finally block, so every run
 * leaves its start and end time, total and success flag. The ID-list Download fetches each order
 * by number instead. In both paths the order header comes from ConvertToOrderInfo and the lines
 * from GetOrderDetail, and TransToEntity builds the entity. An ExceptionHelper from TransToEntity
 * is logged for that order, which is then skipped; any other exception ends the run and comes back
 * as an ApiResult with Code -1.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Kingshop.Api.YinTai;
using Kingshop.Entity;
using Kingshop.IApi;
using CommonExtend;
using Torvoza.Json;

namespace Kingshop.Api
{
    public class OrderYinTai : IOrder
    {
        /// <summary>
        /// Shop settings shared by the API client and the order processor; its KSCustomer_ID tags
        /// every log row written here.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Writes the per-run download log: one insert when a time-range run starts and one update
        /// when it ends.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Converts OrderInfo objects to entities and saves them in batches; its
        /// OrderBatchSaveAmount sets the flush size used by DownloadOnlineOrder.
        /// </summary>
        private readonly OrderProcessYinTai _orderProcess;
        /// <summary>
        /// Receives one KS2_EOrderDownloadLog row for each order whose conversion throws
        /// ExceptionHelper.
        /// </summary>
        protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();
        public OrderYinTai(KSCustomerEx ksCustomerEx)
        {
            this._ksCustomerEx = ksCustomerEx;
            // The client and the processor are built from the same customer object, so both act
            // for one shop.
            this._apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessYinTai(ksCustomerEx);
        }
        /// <summary>
        /// 下载线上店铺某时间段订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            // One GUID per run links the download-log row to every order batch saved under it.
            string guid = Utils.NewGuid();
            ApiResult result = new ApiResult();
            Kingshop.Entity.KS2_RetailOrderDownloadLog downloadLog = new Kingshop.Entity.KS2_RetailOrderDownloadLog
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now,
            };
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(string.Format("[{0}]开始下载店铺[{1}]银泰平台订单，参数：timeFrom={2}，timeTo={3}", new object[] { Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss") }));
            try
            {
                // The log row is inserted before any API call, so a run that fails still has a row
                // for the finally block to update.
                _dalKS2_RetailOrderDownloadLog.Insert(downloadLog);
                int total;
                // The bool result is ignored; total is what gets recorded, and a failure shows up
                // only as an exception.
                DownloadOnlineOrder(timeFrom, timeTo, guid, out total);
                downloadLog.OrderTotal = total;
                builder.AppendLine(string.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), downloadLog.OrderTotal.ToString()));
                // Code 1 marks success; the catch sets -1 and copies the exception message into
                // Msg.
                result.Code = 1;
                downloadLog.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                downloadLog.IsDownloadSucceed = false;
                builder.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                builder.AppendLine(ex.Message);
                builder.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Runs after both success and failure, so the end time, message, text log and row
                // update are always written; Msg is set only on failure.
                downloadLog.TimeEndDownload = DateTime.Now;
                downloadLog.Msg = result.Msg;
                builder.AppendLine();
                builder.AppendLine();
                Log.SaveLog(builder.ToString());
                _dalKS2_RetailOrderDownloadLog.Update(downloadLog);
            }
            return result;
        }

        /// <summary>
        /// 下载指定eOrderID的订单
        /// </summary>
        /// <param name="eOrderIDList"></param>
        public ApiResult Download(List<string> eOrderIDList)
        {
            // One GUID covers every order in the list, because they are all saved together in a
            // single SaveByList call.
            string guid = Utils.NewGuid();
            ApiResult result = new ApiResult();
            try
            {
                List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();
                // Orders are fetched one call per number; an unsuccessful reply throws out of the
                // loop, so SaveByList is skipped and none of the list is saved.
                foreach (string soNumber in eOrderIDList)
                {
                    string logGuid = System.Guid.NewGuid().ToString();
                    string res = _apiClient.GetVendorOrderInfo(_ksCustomerEx.KSCustomer_ID, soNumber);
                    JObject obj = (JObject)JsonConvert.DeserializeObject(res);
                    // The reply's isSuccessful flag decides success; on false its description text
                    // becomes the exception message.
                    if (!ConvertService.ConvertToBool(obj["isSuccessful"]))
                    {
                        string errMsg = obj["description"].ToString().Trim();//错误描述   
                        throw new Exception(errMsg);//错误描述
                    }
                    // Here Data holds a single order object, while the change-list reply in
                    // DownloadOnlineOrder holds an array.
                    var item = obj["Data"];
                    var number = item["SONumber"].ToString().Trim();//订单编号
                    OrderInfo orderInfo = ConvertToOrderInfo(item);
                    // Lines are fetched with a second call, keyed by the SONumber read from the
                    // reply.
                    orderInfo.OrderGoodsList = GetOrderDetail(number);
                    if (orderInfo.OrderGoodsList != null)
                    {
                        // An order that comes back with no lines is treated as a failure for the
                        // whole request, not skipped.
                        if (orderInfo.OrderGoodsList.Count == 0)
                        {
                            throw new Exception(string.Format("{0}订单明细获取失败", orderInfo.SONumber));
                        }
                    }
                    try
                    {
                        KS2_RetailOrderInfo retailOrder = this._orderProcess.TransToEntity(orderInfo);
                        retailOrderList.Add(retailOrder);
                    }
                    catch (ExceptionHelper ex)
                    {
                        string orderId = orderInfo.SONumber.ConvertToString();
                        KS2_EOrderDownloadLog downloadLog = new KS2_EOrderDownloadLog
                        {
                            EOrderID = orderId,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        // The failure row records the platform order number, the shop and the
                        // message, so unconverted orders can be found later.
                        this._dalKS2_RetailOrderStatusLog.InsertAsync(downloadLog);
                        Log.SaveLog("DownloadNormalOrder", string.Format("线上订单号:{0}. {1}({2})", orderId, ex.Message, ex.errorCode.ConvertToString()));
                    }
                }
                // Saves all orders that converted in one call; orders skipped above are not part
                // of it.
                _orderProcess.SaveByList(retailOrderList, guid);
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                Log.SaveLog("线上订单下载", ex);
            }
            return result;
        }

        /// <summary>
        /// 批量下载状态为待官方出库订单
        /// </summary>
        /// <param name="timeTo">结束时间</param>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            //银泰因为提前发货，订单状态改为官方出库后会改回待官方出库，故不再设置为发货后状态
            ApiResult result = new ApiResult();
            // Reports success without calling the API, so a caller that checks for Code 1 goes on
            // as if the download had finished.
            result.Code = 1;
            return result;
        }

        /// <summary>
        /// 下载线上店铺某时间段订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="guid">每次下载生成新的guid</param>
        /// <param name="total">总下载数量</param>
        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            // total counts only entities that reached the save calls; orders skipped after an
            // ExceptionHelper are not included.
            total = 0;
            List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();
            // A single call covers the whole time range; the reply's Data array holds every
            // changed order.
            var res = _apiClient.GetChangeOrderList(timeFrom, timeTo);
            JObject obj = (JObject)JsonConvert.DeserializeObject(res);
            // A failed list call throws before anything is saved; Download catches it and records
            // the failure.
            if (!ConvertService.ConvertToBool(obj["isSuccessful"]))
            {
                var errMsg = obj["description"].ToString();
                throw new Exception(errMsg);
            }
            var list = obj["Data"].AsJEnumerable();

            foreach (var item in list)
            {
                var number = item["SONumber"].ToString().Trim();//订单编号
                OrderInfo orderInfo = ConvertToOrderInfo(item);
                // One extra detail call is made for each order in the list.
                orderInfo.OrderGoodsList = GetOrderDetail(orderInfo.SONumber);
                if (orderInfo.OrderGoodsList != null)
                {
                    if (orderInfo.OrderGoodsList.Count == 0)
                    {
                        // Throws out of the whole loop; batches already flushed stay saved, and
                        // the orders after this one are not processed.
                        throw new Exception(string.Format("{0}订单明细获取失败", orderInfo.SONumber));
                    }
                }
                try
                {
                    KS2_RetailOrderInfo retailOrder = this._orderProcess.TransToEntity(orderInfo);
                    retailOrderList.Add(retailOrder);
                }
                catch (ExceptionHelper ex)
                {
                    string orderId = orderInfo.SONumber.ConvertToString();
                    KS2_EOrderDownloadLog downloadLog = new KS2_EOrderDownloadLog
                    {
                        EOrderID = orderId,
                        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message
                    };
                    this._dalKS2_RetailOrderStatusLog.InsertAsync(downloadLog);
                    Log.SaveLog("DownloadNormalOrder", string.Format("线上订单号:{0}. {1}({2})", orderId, ex.Message, ex.errorCode.ConvertToString()));
                }
                // Flushes when the buffer reaches the batch size. For example, with a batch size
                // of 100 and 250 converted orders, saves happen at 100 and 200, and the last 50
                // are saved after the loop.
                if (retailOrderList.Count >= this._orderProcess.OrderBatchSaveAmount)
                {
                    // Counted before saving because SaveAndClearRetailOrder takes the list by ref
                    // to empty it.
                    total += retailOrderList.Count;
                    _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);
                }
            }
            // The final flush saves whatever is left over and runs even when the buffer is empty.
            total += retailOrderList.Count;
            _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);

            return true;

        }

        /// <summary>
        /// 获取订单详情
        /// </summary>
        /// <param name="soNumber"></param>
        /// <returns></returns>
        public List<OrderGoodsInfo> GetOrderDetail(string soNumber)
        {
            // Builds one OrderGoodsInfo per entry in the reply's Data array, in reply order; this
            // method either returns this list or throws.
            var result = new List<OrderGoodsInfo>();
            // Declared outside the try so the raw reply text can be logged with the exception.
            var res = string.Empty;
            try
            {
                res = _apiClient.GetOrderDetail(soNumber);

                JObject obj = (JObject)JsonConvert.DeserializeObject(res);
                if (!ConvertService.ConvertToBool(obj["isSuccessful"]))
                {
                    var errMsg = obj["description"].ToString().Trim();
                    throw new Exception(errMsg);
                }

                var list = obj["Data"].AsJEnumerable();
                foreach (var item in list)
                {
                    var id = ConvertService.ConvertToString(item["SONumber"]).Trim();
                    OrderGoodsInfo goodsInfo = ConvertToOrderGoodsInfo(item);
                    result.Add(goodsInfo);
                }
            }
            catch (Exception ex)
            {
                // Logs the error with the raw reply, then rethrows the original exception so
                // callers still see the failure.
                Log.SaveLog("获取订单详情", ex, res);
                throw;
            }
            return result;
        }

        #region 数据转换
        /// <summary>
        /// Maps one order token field by field. Every listed key must be present, because a missing
        /// key gives a null token and the ToString call on it throws.
        /// </summary>
        protected OrderInfo ConvertToOrderInfo(Newtonsoft.Json.Linq.JToken token)
        {
            OrderInfo order = new OrderInfo();
            order.ChannelId = ConvertService.ConvertToString(token["ChannelId"].ToString()); //订单生成渠道
            order.ChannelName = ConvertService.ConvertToString(token["ChannelName"].ToString()); //渠道名称
            order.SONumber = ConvertService.ConvertToString(token["SONumber"].ToString()); //订单编号
            order.OriginalNumber = ConvertService.ConvertToString(token["OriginalNumber"].ToString()); //银泰订单编号
            order.ScoreRatio = ConvertService.ConvertToInt(token["ScoreRatio"].ToString());  //积分比例
            order.OrderType = ConvertService.ConvertToString(token["OrderType"].ToString());// 订单类型
            order.TradeSuccessTime = ConvertService.ConvertToString(token["TradeSuccessTime"].ToString());//交易成功时间
            order.TradeCreateTime = ConvertService.ConvertToString(token["TradeCreateTime"].ToString());  //交易生成时间
            order.BuyerName = ConvertService.ConvertToString(token["BuyerName"].ToString());  //下单人(买家名称)
            order.ShipVia = ConvertService.ConvertToString(token["ShipVia"].ToString());
            order.OrderStatus = ConvertService.ConvertToString(token["OrderStatus"].ToString()); //订单状态
            order.UpdateTime = ConvertService.ConvertToString(token["UpdateTime"].ToString()); //修改时间
            order.PayAmount = ConvertService.ConvertToDecimal(token["PayAmount"].ToString());//实付金额
            order.GoodsAmount = ConvertService.ConvertToDecimal(token["GoodsAmount"].ToString());//订单商品金额
            order.ScoreAmout = ConvertService.ConvertToDecimal(token["ScoreAmout"].ToString());//积分抵扣金额
            order.ShippingVARCHARge = ConvertService.ConvertToDecimal(token["ShippingVARCHARge"].ToString()); //运费
            order.PaidAmount = ConvertService.ConvertToDecimal(token["PaidAmount"].ToString()); //已付金额
            order.Quantity = ConvertService.ConvertToString(token["Quantity"].ToString()); //购买数量
            // A JSON true prints as "True", which this case-insensitive compare accepts; any other
            // value, including "1", gives false.
            order.IsCod = string.Equals(token["IsCod"].ToString(), "true", StringComparison.OrdinalIgnoreCase);  //是否货到付款
            order.ShippingAddress = ConvertService.ConvertToString(token["ShippingAddress"].ToString()); //收货人详细地址
            order.ShippingContactWith = ConvertService.ConvertToString(token["ShippingContactWith"].ToString()); //联系人姓名
            order.ShippingMobilePhone = ConvertService.ConvertToString(token["ShippingMobilePhone"].ToString()); //手机号
            order.ShippingProvince = ConvertService.ConvertToString(token["ShippingProvince"].ToString()); //省份
            order.ShippingCity = ConvertService.ConvertToString(token["ShippingCity"].ToString()); //城市
            order.ShippingArea = ConvertService.ConvertToString(token["ShippingArea"].ToString()); //区
            order.ShippingPostCode = ConvertService.ConvertToString(token["ShippingPostCode"].ToString()); //邮编
            return order;
        }
        /// <summary>
        /// Maps one line item: text fields are copied from the raw token text, and numeric fields
        /// go through ConvertService. As in ConvertToOrderInfo, each key must exist.
        /// </summary>
        protected OrderGoodsInfo ConvertToOrderGoodsInfo(Newtonsoft.Json.Linq.JToken token)
        {
            OrderGoodsInfo goods = new OrderGoodsInfo();
            goods.SONumber = token["SONumber"].ToString(); //订单编号
            goods.OriginalNumber = token["OriginalNumber"].ToString(); //银泰订单编号
            goods.AddScore = ConvertService.ConvertToInt(token["AddScore"].ToString());
            goods.DetailQuantity = ConvertService.ConvertToInt(token["DetailQuantity"].ToString());
            goods.BuyCount = ConvertService.ConvertToInt(token["BuyCount"].ToString()); //商品购买数量
            goods.ChildOrderNumber = token["ChildOrderNumber"].ToString(); //子订单编号
            goods.VendorItemCode = token["VendorItemCode"].ToString();
            goods.GoodPrice = ConvertService.ConvertToDecimal(token["GoodPrice"].ToString()); //单价
            goods.ChildOrderStatus = token["ChildOrderStatus"].ToString(); //订单状态
            goods.GoodName = token["GoodName"].ToString(); //商品名称
            goods.PayAmount = ConvertService.ConvertToDecimal(token["PayAmount"].ToString()); //成交价
            goods.LastCost = ConvertService.ConvertToDecimal(token["LastCost"].ToString()); //实付
            goods.AverageCost = ConvertService.ConvertToDecimal(token["AverageCost"].ToString());
            goods.ShoppingCurrencyPay = ConvertService.ConvertToDecimal(token["ShoppingCurrencyPay"].ToString());  //分摊的积分金额
            return goods;
        }
        #endregion
    }

}
