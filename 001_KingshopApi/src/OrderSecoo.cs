/*
 * Pulls orders from the platform client, maps each one into a retail order with its goods lines,
 * and saves them together as one batch through OrderProcess. While mapping, every goods line is
 * also written into the shared DtOrder table. CheckOrderItemStock later reads that table to hand
 * local stock to orders oldest first and to report shortages back to the platform. The
 * window-based Download wraps the ID-based Download in a download log record, which is inserted
 * first and updated in finally. It then marks platform-cancelled orders as cancelled locally.
 * DtOrder is instance state that each download clears and refills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using CommonExtend;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Kingshop.Dal;
using Kingshop.Api.Secoo;
using Torvoza.Core;
using ConvertService = Torvoza.Core.ConvertService;

namespace Kingshop.Api
{
    /// <summary>
    /// 寺 库 平 台 订 单 业 务
    /// </summary>
    public class OrderSecoo : IApi.IOrder
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly OrderProcess _orderProcess;
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives a per-order failure record (a KS2_EOrderDownloadLog entity) from the ID-based
        /// Download whenever a single order cannot be mapped; the batch itself goes through
        /// _orderProcess.
        /// </summary>
        protected readonly KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new KS2_RetailOrderStatusLog();
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        public OrderSecoo(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcess(ksCustomerEx);
        }
        /// <summary>
        /// Holds one row per goods line mapped during the current download, with the EOrderID,
        /// Date, Barcode and Quantity columns; CheckOrderItemStock reads it afterwards.
        /// </summary>
        DataTable DtOrder = null;
        /// <summary>
        /// Builds the schema only on first use but clears the rows on every call, so each download
        /// starts empty while keeping its columns.
        /// </summary>
        private void InitDtOrder()
        {
            if (DtOrder == null)
            {
                DtOrder = new DataTable();
                DtOrder.Columns.Add("EOrderID", typeof(string));
                DtOrder.Columns.Add("Date", typeof(DateTime));
                DtOrder.Columns.Add("Barcode", typeof(string));
                // Quantity is a string column; CheckOrderItemStock turns it back into a number
                // with ConvertToInt.
                DtOrder.Columns.Add("Quantity", typeof(string));
            }
            DtOrder.Clear();
        }
        /// <summary>
        /// 下载线上订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            string GUID = Utils.NewGuid();
            // Starts as success; only the failure paths below change Code to -1.
            ApiResult apiResult = new ApiResult() { Code = 1 };
            Kingshop.Entity.KS2_RetailOrderDownloadLog dLog = new Kingshop.Entity.KS2_RetailOrderDownloadLog() { GUID = GUID, KSCustomer_ID = _ksCustomerEx.KSCustomer_ID, TimeFrom = timeFrom, TimeTo = timeTo, TimeStartDownload = DateTime.Now };
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始下载店铺[{1}]寺库平台订单，参数：timeFrom={2}，timeTo={3}", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                // Inserted before any platform call so that the run is recorded even if it fails;
                // the finally block updates this same record with the end time and message.
                _dalKS2_RetailOrderDownloadLog.Insert(dLog);

                BaseResult baseResult = new BaseResult();
                // Reserve reports its outcome through baseResult by ref, and the success flag
                // decides whether the IDs in tids are used.
                List<OrderIdInfo> tids = _apiClient.Reserve(timeFrom, timeTo, ref baseResult);
                if (!baseResult.success)
                {
                    Log.SaveLog("寺库：Order.Download", string.Format("code:{0} msg:{1}", baseResult.error_code, baseResult.error_msg));
                    sb.AppendLine("寺库：Order.Download : " + baseResult.error_msg);
                    dLog.IsDownloadSucceed = false;
                    apiResult.Code = -1; apiResult.Msg = baseResult.error_msg;
                    // Returning here skips the cancel handling below, but the finally block still
                    // writes the text log and updates dLog.
                    return apiResult;
                }
                dLog.OrderTotal = tids.Count;
                sb.AppendLine(string.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), dLog.OrderTotal));
                // Download(list) clears the table again, so DtOrder ends up holding only the
                // orders fetched in this call.
                InitDtOrder();
                List<string> list = new List<string>();
                foreach (OrderIdInfo tidInfo in tids)
                    list.Add(tidInfo.orderId);

                // Failures on single orders are only logged, but a failed save of the batch marks
                // the whole download as failed.
                ApiResult listResult = Download(list);
                dLog.IsDownloadSucceed = listResult.Code == 1;
                if (listResult.Code != 1)
                {
                    apiResult.Code = -1; apiResult.Msg = listResult.Msg;
                }

                #region 寺库取消订单处理
                // Cancelled orders in the same window are handled even when the batch save failed,
                // and each one is marked cancelled locally by its platform order ID.
                List<CancelOrder> OrderList = _apiClient.GetCancelList(timeFrom, timeTo);
                KS2_RetailOrderProcess _retailOrder = new KS2_RetailOrderProcess();
                foreach (CancelOrder item in OrderList)
                {
                    string tid = item.orderId;
                    _retailOrder.UpdateRetailOrderCancelStatus(tid, null, "寺库", true, 9);
                }
                #endregion

            }
            catch (Exception ex)
            {
                dLog.IsDownloadSucceed = false;
                apiResult.Code = -1; apiResult.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Runs on success, on the early return and on exceptions, so the start record
                // always gets an end time and the last message held in apiResult.
                dLog.TimeEndDownload = DateTime.Now;
                dLog.Msg = apiResult.Msg;

                sb.AppendLine();
                sb.AppendLine();
                Log.SaveLog(sb.ToString());
                _dalKS2_RetailOrderDownloadLog.Update(dLog);
            }
            return apiResult;
        }

        /// <summary>
        /// 根据订单ID手工下载订单入库
        /// </summary>
        /// <param name="orderList"></param>
        public ApiResult Download(List<string> orderList)
        {
            // Clears DtOrder so that the stock check at the end covers only the orders in
            // orderList.
            InitDtOrder();
            // Tags this batch when it is passed to SaveByList.
            string GUID = Utils.NewGuid();
            ApiResult apiResult = new ApiResult();
            try
            {
                List<KS2_RetailOrderInfo> retailOrder = new List<KS2_RetailOrderInfo>();

                // Each ID is mapped separately; if one order throws, it is recorded and left out
                // of the batch, and the remaining IDs carry on.
                foreach (string id in orderList)
                {
                    try
                    {
                        var retailOrder1 = DownloadRetailOrder(id);
                        retailOrder.Add(retailOrder1);
                    }
                    catch (Kingshop.Entity.ExceptionHelper ex)
                    {
                        // The domain exception also carries an errorCode, which is added to the
                        // text log; apart from that, this branch writes the same status-log record
                        // as the general catch below.
                        string _order = Torvoza.Core.ConvertService.ConvertToString(id);
                        KS2_EOrderDownloadLog dLog = new KS2_EOrderDownloadLog()
                        {
                            EOrderID = _order,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        _dalKS2_RetailOrderStatusLog.InsertAsync(dLog);
                        Log.SaveLog("DownloadNormalOrder", string.Format("线上订单号:{0}. {1}({2})", _order, ex.Message, Torvoza.Core.ConvertService.ConvertToString(ex.errorCode)));
                    }
                    catch (Exception ex)
                    {
                        string _order = Torvoza.Core.ConvertService.ConvertToString(id);
                        KS2_EOrderDownloadLog dLog = new KS2_EOrderDownloadLog()
                        {
                            EOrderID = _order,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        _dalKS2_RetailOrderStatusLog.InsertAsync(dLog);
                        Log.SaveLog("DownloadNormalOrder", string.Format("线上订单号:{0}. {1}", _order, ex.Message));
                    }
                }
                // Saves every order that mapped without error in one call; if the save throws, the
                // outer catch returns Code -1 with the exception message.
                _orderProcess.SaveByList(retailOrder, GUID);
                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                Log.SaveLog("线上订单下载", ex);
            }
            // The stock check runs whether the save succeeded or failed, using whatever rows
            // DtOrder collected during mapping.
            Log.SaveLog(string.Format("[{0}]开始检查订单商品库存", Utils.DateTimeNowString()));
            CheckOrderItemStock();
            return apiResult;
        }


        /// <summary>
        /// 下载线上订单物流状态
        /// </summary>
        /// <param name="eOrderID"></param>
        /// <returns></returns>
        private KS2_RetailOrderInfo DownloadRetailOrder(string eOrderID)
        {
            OrderInfo trade = null;
            // An empty ID skips the platform call, which leaves trade null and leads to the
            // exception below; a null ID is still passed on to GetOrderByID.
            if (eOrderID != "")
            {
                trade = _apiClient.GetOrderByID(eOrderID);
            }
            if (trade == null)
            {
                throw new Exception(string.Format("{0}订单明细获取失败", eOrderID));
            }
            //订单主信息
            KS2_RetailOrderInfo order = new KS2_RetailOrderInfo();
            order.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            order.Warehouse_No = _ksCustomerEx.Warehouse_No;
            order.EOrderID = trade.id;
            order.AlipayTradeNo = "";
            // Platform status text is mapped to the local status ID by OrderProcess.
            order.OrderStatusID = _orderProcess.ConvertOrderStatusID(trade.orderStatus);
            order.OperatorRemark = trade.memo;
            order.ReceiverName = trade.receiverName;
            order.ReceiverState = trade.receiverProvince;
            order.ReceiverCity = trade.receiverCity;
            order.ReceiverDistrict = trade.receiverArea;
            order.ReceiverAddress = trade.receiverAddress;
            order.ReceiverMobile = trade.receiverMobile;
            order.ReceiverPhone = trade.receiverPhone;
            order.SellerFlag = 0;
            order.PlatformID = _ksCustomerEx.PlatformID;
            // The invoice flag's text form becomes 0 or 1 through ConvertNoteType.
            order.NoteTypeID = ConvertNoteType(trade.isInvoice.ToString());
            order.PaymentTypeID = ConvertPaymentType("");
            order.InvoiceTypeID = ConvertInvoiceType("");
            order.InvoiceContent = "";
            // Both dates take the creation time; when that time is missing or DateTime.MinValue
            // they keep their defaults, and that default is what goes into DtOrder's Date column.
            if (trade.createDate != null && trade.createDate > DateTime.MinValue)
            {
                order.RetailOrderDate = Torvoza.Core.ConvertService.ConvertToDateTime(trade.createDate);
                order.PayTime = Torvoza.Core.ConvertService.ConvertToDateTime(trade.createDate);
            }


            //商品列表
            foreach (OrderItem gitem in trade.items)
            {
                KS2_RetailOrderGoodsInfo goods = new KS2_RetailOrderGoodsInfo();
                goods.BarCode = gitem.outerSkuId;
                goods.SkuID = gitem.productId;
                // TotalFee is the settlement price times the quantity; for example, settlePrice
                // 150 and quantity 2 give 300.
                goods.TotalFee = Torvoza.Core.ConvertService.ConvertToDecimal(gitem.settlePrice) * gitem.quantity;
                goods.WebGoodsName = gitem.productName;
                goods.Quantity = gitem.quantity;
                goods.SkuPropertiesName = "";
                goods.UnitPrice = Torvoza.Core.ConvertService.ConvertToDecimal(gitem.secooPrice);
                goods.DiscountPrice = Torvoza.Core.ConvertService.ConvertToDecimal(gitem.settlePrice);
                // Discount is the settlement price as a fraction of the list price, rounded to two
                // places, for example 150 / 200 = 0.75; it stays unset when the list price is
                // zero, so nothing is divided by zero.
                if (goods.UnitPrice != 0M) goods.Discount = Math.Round(goods.DiscountPrice / goods.UnitPrice, 2);
                goods.RefundID = "";
                goods.RefundStatus = "";
                order.KS2_RetailOrderGoods.Add(goods);
                // Every goods line is also recorded in DtOrder so that CheckOrderItemStock can
                // allocate stock to it.
                DtOrder.Rows.Add(new object[] { order.EOrderID, order.RetailOrderDate, goods.BarCode, goods.Quantity });
            }
            // PaymentAmount is rebuilt from the lines rather than read from the platform, so it
            // equals the sum of TotalFee, for example 300 + 80 = 380.
            order.PaymentAmount = order.KS2_RetailOrderGoods.Sum(m => m.DiscountPrice * m.Quantity);
            return order;
        }


        /// <summary>
        /// Hands local stock to the downloaded orders oldest first and sends each order's shortage
        /// to the platform through StockOutApply. Stock is fetched once for the distinct barcodes
        /// and is reduced in memory as orders consume it, so later orders see only what earlier
        /// ones left.
        /// </summary>
        private void CheckOrderItemStock()
        {
            DataView dv = DtOrder.DefaultView;
            KS2_StockSync dalKS2_StockSync = new KS2_StockSync();
            // Passes only the distinct barcodes, so each SKU's stock is read once however many
            // orders contain it.
            DataTable dt = dalKS2_StockSync.GetKSStock(_ksCustomerEx.KSCustomer_ID, dv.ToTable(true, "Barcode"));
            // Sorting before ToTable makes the distinct order rows come out in date order, which
            // sets the allocation order.
            dv.Sort = " Date ASC";
            DataTable dt1 = dv.ToTable(true, "EOrderID", "Date");
            bool IsExist = false;
            string eOrderID = "";
            int taoBaoStock = 0;
            int quantity = 0;
            foreach (DataRow datarow in dt1.Rows)
            {
                eOrderID = ConvertService.ConvertToString(datarow["EOrderID"]);
                // Single quotes are doubled so that IDs containing quotes still form a valid
                // DataTable filter expression; the barcode filter below does the same.
                DataRow[] gRow = DtOrder.Select(string.Format("EOrderID='{0}'", eOrderID.Replace("'", "''")));
                string itemList = "";
                foreach (DataRow row in gRow)
                {
                    string barcode = ConvertService.ConvertToString(row["Barcode"]).Trim();
                    quantity = ConvertService.ConvertToInt(row["Quantity"]);
                    DataRow[] tRow = dt.Select(string.Format("Barcode='{0}'", barcode.Replace("'", "''")));
                    IsExist = tRow != null && tRow.Length != 0;
                    if (IsExist)
                    {
                        taoBaoStock = ConvertService.ConvertToInt(tRow[0]["Quantity"]);
                        // Negative stock counts as zero available.
                        taoBaoStock = taoBaoStock < 0 ? 0 : taoBaoStock;
                    }
                    else
                        taoBaoStock = 0;
                    // For example, with stock 5 for barcode A, an older order wanting 3 leaves 2,
                    // and a newer order wanting 4 adds "|A:2" to its list and sets the stock row
                    // to 0. A barcode with no stock row counts as 0, so its whole quantity is
                    // short.
                    if (quantity > taoBaoStock)
                    {
                        itemList += string.Format("|{0}:{1}", barcode, quantity - taoBaoStock);
                        if (IsExist) tRow[0]["Quantity"] = 0;
                    }
                    else
                    {
                        if (IsExist) tRow[0]["Quantity"] = taoBaoStock - quantity;
                    }
                }
                if (itemList.Length > 0)
                {
                    // Substring(1) drops the leading "|", so the platform receives entries such as
                    // "A:2|B:1"; orders with no shortage make no call.
                    _apiClient.StockOutApply(eOrderID, itemList.Substring(1));
                    Log.SaveLog("寺库：Order.CheckOrderItemStock", string.Format("orderid:{0},itemList:{1}", eOrderID, itemList.Substring(1)));
                }
            }
        }
        /// <summary>
        /// 发 票 类 型
        /// </summary>
        /// <param name="noteType"></param>
        /// <returns></returns>
        public int ConvertNoteType(string noteType)
        {
            // Any value that converts to 0 gives 0 and everything else gives 1; for example, "2"
            // gives 1.
            return ConvertService.ConvertToInt(noteType) == 0 ? 0 : 1;
            //1个人2单位0不开发票
        }


        /// <summary>
        /// Returns 2 whatever value is passed in; ConvertInvoiceType below likewise always returns
        /// 0.
        /// </summary>
        public int ConvertPaymentType(string paymentType)
        {
            //0货到付款，1COD，2在线支付
            return 2;
        }


        /// <summary>
        /// 发 票 类 型
        /// </summary>
        /// <param name="invoiceType"></param>
        /// <returns></returns>
        public int ConvertInvoiceType(string invoiceType)
        {
            //0普通，1增值
            return 0;
        }

        /// <summary>
        /// Reports success without making any platform call.
        /// </summary>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            ApiResult result = new ApiResult();
            result.Code = 1;
            return result;
        }

    }
}
