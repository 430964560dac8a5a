/*
 * Pulls orders for one shop from the XiaoHongShu platform and hands them to OrderProcess for
 * saving. The public time-range Download writes a run record. It then calls the private Download,
 * which splits the range into windows of at most Maxinterval minutes and pages through the order
 * list in each window. Every listed order id goes through DownloadRetailOrder, which fetches the
 * detail, resolves the receiver fields and maps the order and its SKUs into a local order.
 * DownloadPage and the id-list Download save each batch with a fresh GUID, and a failed order is
 * logged on its own without stopping the batch.
 */
using CommonExtend;
using Kingshop.Api.XiaoHongShu;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Kingshop.IApi;
using Kingshop.Safe.Controller;
using ConvertService = Torvoza.Core.ConvertService;
using Torvoza.Kingshop;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.NewDal;
using System;
using System.Collections.Generic;
using System.Text;

namespace Kingshop.Api
{
    public class OrderXiaoHongShu : IOrder
    {
        /// <summary>
        /// Window length in minutes used to split a time range. The field is public and static, so
        /// a change applies to every instance in the process.
        /// </summary>
        public static int Maxinterval = 29;
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly XhsClient2 _apiClient;
        private readonly OrderProcess _orderProcess;
        //密文保存开关，当开关为true时，保存密文信息。否则保存明文信息。
        private bool isSavePlaintext = true;
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        protected readonly KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new KS2_RetailOrderStatusLog();
        /// <summary>
        /// Binds the instance to one shop. The API client and OrderProcess both get this shop, so
        /// every later call works only on that shop's orders.
        /// </summary>
        public OrderXiaoHongShu(KSCustomerEx ksCustomerEx)
        {
            this._ksCustomerEx = ksCustomerEx;
            this._apiClient = new XhsClient2(ksCustomerEx.KSCustomer_ID);
            this._orderProcess = new OrderProcess(ksCustomerEx);
        }

        /// <summary>
        /// 下载订单列表
        /// </summary>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            string guid = Utils.NewGuid();
            ApiResult result = new ApiResult();

            Kingshop.Entity.KS2_RetailOrderDownloadLog downloadLog = new Kingshop.Entity.KS2_RetailOrderDownloadLog
            {
                GUID = guid,
                KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(String.Format("[{0}]开始下载店铺[{1}]小红书平台订单，参数：timeFrom={2}，timeTo={3}",
                Utils.DateTimeNowString(), this._ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));

            try
            {
                // The run row is inserted before any API call, so a failed run still leaves a
                // record. The finally block updates this same row with the end time, the success
                // flag and the message.
                this._dalKS2_RetailOrderDownloadLog.Insert(downloadLog);
               // The empty status is passed down unchanged. The count returned covers every order
               // id attempted across all windows and pages, including failed ones, not only the
               // orders that were saved.
               int orderTotal =  Download(timeFrom, timeTo, string.Empty);
                downloadLog.OrderTotal = orderTotal;//count(订单)
                sb.AppendLine(String.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), downloadLog.OrderTotal.ToString()));

                result.Code = 1;
                downloadLog.IsDownloadSucceed = true;

            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                downloadLog.IsDownloadSucceed = false;

                sb.AppendLine(String.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                downloadLog.TimeEndDownload = DateTime.Now;
                // result.Msg is set only in the catch, so only a failed run stores a message on
                // the row.
                downloadLog.Msg = result.Msg;
                sb.AppendLine();
                sb.AppendLine();
                // The text log is written before the row update, so it is already saved even if
                // Update throws.
                Log.SaveLog(sb.ToString());
                this._dalKS2_RetailOrderDownloadLog.Update(downloadLog);

            }

            return result;
        }

        /// <summary>
        /// 根据线上订单号下载订单
        /// </summary>
        public ApiResult Download(List<string> eOrderIDList)
        {
            int page = 0;
            string GUID = Utils.NewGuid();
            ApiResult result = new ApiResult();
            try
            {
                List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();
                // Per-order failures are logged and skipped; the orders fetched are saved.
                foreach (string EOrderID in eOrderIDList)
                {
                    // ExceptionHelper has to be caught before the general Exception, because C#
                    // rejects a catch clause that an earlier clause already covers. Only that path
                    // adds errorCode to the text log. Both paths write the same per-order row and
                    // then move on to the next id.
                    try
                    {
                        KS2_RetailOrderInfo retailOrder = DownloadRetailOrder(EOrderID);
                        retailOrderList.Add(retailOrder);
                    }
                    catch (ExceptionHelper ex)
                    {
                        string strEOrderID = ConvertService.ConvertToString(EOrderID);

                        KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog();
                        log.EOrderID = strEOrderID;
                        log.KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID;
                        log.CreatedTime = DateTime.Now;
                        log.Msg = ex.Message;
                        this._dalKS2_RetailOrderStatusLog.InsertAsync(log);

                        Log.SaveLog("DownloadNormalOrder", string.Format("线上订单号:{0}. {1}({2})", strEOrderID, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                    }
                    catch (Exception ex)
                    {
                        string strEOrderID = ConvertService.ConvertToString(EOrderID);

                        KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog();
                        log.EOrderID = strEOrderID;
                        log.KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID;
                        log.CreatedTime = DateTime.Now;
                        log.Msg = ex.Message;
                        this._dalKS2_RetailOrderStatusLog.InsertAsync(log);

                        Log.SaveLog("DownloadNormalOrder", string.Format("线上订单号:{0}. {1}", strEOrderID, ex.Message));
                    }
                    page++;
                }

                //保存
                this._orderProcess.SaveByList(retailOrderList, GUID);

                // Code 1 is set once SaveByList returns, even if every order failed and the list
                // was empty.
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
        /// 下载待出库订单，用于取消订单更新
        /// </summary>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            //暂时不实现
            ApiResult result = new ApiResult();
            // Returns Code 1 without contacting the platform or downloading anything.
            result.Code = 1;
            return result;
        }

        #region 私有方法

        /// <summary>
        /// 商城订单下载
        /// </summary>
        private int Download(DateTime? startTime, DateTime? endTime, string status)
        {
            // With no start, the range begins at 2000-01-01. With no end, it stops at midnight
            // today.
            DateTime start = new DateTime(2000, 1, 1);
            if (startTime != null)
                start = startTime.Value;

            int page = 0;
            DateTime end;
            if (endTime != null)
                end = endTime.Value;
            else
                end = DateTime.Today.Date;
            // Example: 10:00 to 11:30 gives a diff of 90. The loop runs while i < 90/29+1 (about
            // 4.1), so i = 0..4. That gives five windows starting at 10:00, 10:29, 10:58, 11:27
            // and 11:56, each ending where the next one starts.
            double diff = (end - start).TotalMinutes;
            // Only ranges longer than Maxinterval are split. Each sub-window spans exactly
            // Maxinterval minutes, so its diff equals Maxinterval and the recursive call takes the
            // single-window branch. The recursion therefore goes only one level deep. The last
            // window is not clipped to end. A range of zero or negative length goes straight to
            // the single-window branch.
            if (diff > Maxinterval)
            {
                //时间间隔太大
                for (int i = 0; i < diff / Maxinterval + 1; i++)
                {
                    page += Download(start.AddMinutes(Maxinterval * i), start.AddMinutes(Maxinterval * i + Maxinterval), status);
                }
            }
            else
            {
                OrderModel orderResult;
                // 处理第一页，用于获取授权店铺订单数量
                int total = 0;
                int currentPage = 1;
                // total is read only from this first response. The 50 passed here is the same
                // figure the paging condition below multiplies by, so the two must stay equal.
                orderResult = this._apiClient.GetOrders(start, end, currentPage, 2, 50, "");
                // A null first response yields zero orders for this window without an error. A
                // null later page throws instead.
                if (orderResult != null)
                {
                    if (orderResult.orderList != null)
                    {
                        total = orderResult.total;
                        page += DownloadPage(orderResult);
                    }

                    // 处理剩余页数
                    currentPage = 2;
                    // Example: total 120 requests page 2 ((2-1)*50 = 50 < 120) and page 3 (100 <
                    // 120), then stops at page 4 (150). If the first response had a null
                    // orderList, total stays 0 and no further pages are requested.
                    for (; (currentPage - 1) * 50 < total; currentPage++)
                    {
                        orderResult = this._apiClient.GetOrders(start, end, currentPage, 2, 50, "");

                        if (orderResult == null || orderResult.orderList == null)
                        {
                            // Throwing here abandons the rest of this window and, through the
                            // recursion, every later window, and the public Download reports Code
                            // -1. Pages already processed stay saved, because each page is saved
                            // on its own.
                            throw new Exception(string.Format("订单列表：开始日期[{0}],截止日期[{1}],第{2}页获取失败",
                                start.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"), currentPage));
                        }
                        page += DownloadPage(orderResult);
                        // An empty page ends the loop early, even if total promised more orders.
                        if (orderResult.orderList.Count == 0)
                            break;
                    }
                }

            }
            return page;
        }

        /// <summary>
        /// 处理订单页
        /// </summary>
        private int DownloadPage(OrderModel orderResult)
        {
            int page = 0;
            // Each page gets its own GUID, so every page becomes a separate SaveByList batch.
            string GUID = Guid.NewGuid().ToString();
            List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();
            foreach (OrderInfoModel orderInfo in orderResult.orderList)
            {
                string EOrderID = orderInfo.orderId;
                // Same per-order handling as the id-list overload: a failure writes a row and a
                // text log, and the loop continues with the next order.
                try
                {
                    KS2_RetailOrderInfo retailOrder = DownloadRetailOrder(EOrderID);
                    retailOrderList.Add(retailOrder);
                }
                catch (ExceptionHelper ex)
                {
                    string strEOrderID = ConvertService.ConvertToString(EOrderID);

                    KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog();
                    log.EOrderID = strEOrderID;
                    log.KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID;
                    log.CreatedTime = DateTime.Now;
                    log.Msg = ex.Message;
                    this._dalKS2_RetailOrderStatusLog.InsertAsync(log);

                    Log.SaveLog("DownloadNormalOrder", string.Format("线上订单号:{0}. {1}({2})", strEOrderID, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                }
                catch (Exception ex)
                {
                    string strEOrderID = ConvertService.ConvertToString(EOrderID);

                    KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog();
                    log.EOrderID = strEOrderID;
                    log.KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID;
                    log.CreatedTime = DateTime.Now;
                    log.Msg = ex.Message;
                    this._dalKS2_RetailOrderStatusLog.InsertAsync(log);

                    Log.SaveLog("DownloadNormalOrder", string.Format("线上订单号:{0}. {1}", strEOrderID, ex.Message));
                }

                // The counter increases whether or not the order was fetched, so the return value
                // equals orderList.Count.
                page++;
            }

            //保存
            this._orderProcess.SaveByList(retailOrderList, GUID);

            return page;
        }

        /// <summary>
        /// 下载订单
        /// </summary>
        private KS2_RetailOrderInfo DownloadRetailOrder(string EOrderID)
        {
            // Fetches one order's detail and maps it to a local order. A null detail raises a
            // plain Exception, which the callers log per order.
            OrderDetailModel orderDetail = _apiClient.GetOrderDetail(EOrderID);

            if (orderDetail == null)
            {
                throw new Exception(String.Format("{0}订单明细获取失败", EOrderID));
            }

            KS2_RetailOrderInfo order = new KS2_RetailOrderInfo();
            order.KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID;
            order.EOrderID = orderDetail.orderId;
            order.AlipayTradeNo = "";
            //totalPayAmount：实付金额，单位分
            order.PaymentAmount = (decimal)((double)orderDetail.totalPayAmount / 100d);
            // orderStatus is passed in its string form to OrderProcess, which maps it to a local
            // status id.
            order.OrderStatusID = this._orderProcess.ConvertOrderStatusID(orderDetail.orderStatus.ToString());
            order.SellerRemark = "";
            order.BuyerNo = "";
            order.BuyerAlipayNo = "";

            // 收货人信息
            order.OAID = orderDetail.openAddressId;
            // When the flag is true, receiver data comes from a separate receiver query keyed by
            // this order's openAddressId. When it is false, the detail's receiver fields are
            // copied as they are.
            if (isSavePlaintext)
            {
                var response = _apiClient.GetPackageReceiverInfo(new List<ReceiverQueriesModel>
                {
                    new ReceiverQueriesModel
                    {
                        openAddressId = orderDetail.openAddressId,
                        orderId = orderDetail.orderId
                    }
                }, false);
                // If the query returns no entries, all receiver fields, including state, city and
                // district, stay unset. Only the first receiver entry is read.
                if (response != null && response.receiverInfos.Count > 0)
                {
                    // Name, address and phone are each checked on their own. An encrypted value is
                    // kept together with its index data and queued in orderInfo for decryption. A
                    // plain value is stored directly. isSensitive records whether any of the three
                    // was encrypted.
                    bool isSensitive = false;
                    OMSDecryptOrderInfo orderInfo = new OMSDecryptOrderInfo();
                    if (XiaoHongShuSafeController.IsEncryptData(response.receiverInfos[0].receiverName))
                    {
                        isSensitive = true;
                        order.ReceiverNameEncrypt = response.receiverInfos[0].receiverName;
                        order.ReceiverNameStringIndex = XiaoHongShuSafeController.GetIndexData(response.receiverInfos[0].receiverName);
                        orderInfo.name = order.ReceiverNameEncrypt;
                    }
                    else
                        order.ReceiverName = response.receiverInfos[0].receiverName;

                    if (XiaoHongShuSafeController.IsEncryptData(response.receiverInfos[0].receiverAddress))
                    {
                        isSensitive = true;
                        order.ReceiverAddressEncrypt = response.receiverInfos[0].receiverAddress;
                        order.ReceiverAddressStringIndex = XiaoHongShuSafeController.GetIndexData(response.receiverInfos[0].receiverAddress);
                        orderInfo.detailAddress = order.ReceiverAddressEncrypt;
                    }
                    else
                        order.ReceiverAddress = response.receiverInfos[0].receiverAddress;

                    if (XiaoHongShuSafeController.IsEncryptData(response.receiverInfos[0].receiverPhone))
                    {
                        isSensitive = true;
                        order.ReceiverMobileEncrypt = response.receiverInfos[0].receiverPhone;
                        order.ReceiverMobileStringIndex = XiaoHongShuSafeController.GetIndexData(response.receiverInfos[0].receiverPhone);
                        // One phone value fills both the mobile and the phone fields, for the
                        // encrypted value and for the index data alike.
                        order.ReceiverPhoneEncrypt = order.ReceiverMobileEncrypt;
                        order.ReceiverPhoneStringIndex = order.ReceiverMobileStringIndex;
                        orderInfo.mobile = order.ReceiverMobileEncrypt;
                    }
                    else
                    {
                        order.ReceiverMobile = response.receiverInfos[0].receiverPhone;
                        order.ReceiverPhone = response.receiverInfos[0].receiverPhone;
                    }

                    if (isSensitive)
                    {
                        orderInfo.EorderId = order.EOrderID;
                        // Decrypts all queued values in one call. A result replaces a plain field
                        // only when it is non-blank and no longer encrypted. A value that comes
                        // back blank or still encrypted leaves the plain field unset, while the
                        // encrypted copy and its index remain.
                        orderInfo = XiaoHongShuSafeController.SingOrderDesensitise(_apiClient.AppId, _apiClient.AppSecret, _apiClient.AccessToken, orderInfo, null);
                        if (!string.IsNullOrWhiteSpace(orderInfo.name) && (!XiaoHongShuSafeController.IsEncryptData(orderInfo.name)))
                            order.ReceiverName = orderInfo.name;
                        if (!string.IsNullOrWhiteSpace(orderInfo.detailAddress) && (!XiaoHongShuSafeController.IsEncryptData(orderInfo.detailAddress)))
                            order.ReceiverAddress = orderInfo.detailAddress;
                        if (!string.IsNullOrWhiteSpace(orderInfo.mobile) && (!XiaoHongShuSafeController.IsEncryptData(orderInfo.mobile)))
                        {
                            order.ReceiverPhone = orderInfo.mobile;
                            order.ReceiverMobile = orderInfo.mobile;
                        }
                    }
                    // Province, city and district are stored as received, with no encryption
                    // check.
                    order.ReceiverState = response.receiverInfos[0].receiverProvinceName;
                    order.ReceiverCity = response.receiverInfos[0].receiverCityName;
                    order.ReceiverDistrict = response.receiverInfos[0].receiverDistrictName;
                }
            }
            else
            {
                order.ReceiverName = orderDetail.receiverName;
                order.ReceiverState = orderDetail.receiverProvinceName;
                order.ReceiverCity = orderDetail.receiverCityName;
                order.ReceiverDistrict = orderDetail.receiverDistrictName;
                order.ReceiverAddress = orderDetail.receiverAddress;
                order.ReceiverMobile = orderDetail.receiverPhone;
                order.ReceiverPhone = orderDetail.receiverPhone;
            }

            //邮政编码
            order.ReceiverZip = "";
            order.BuyerEmail = "";
            order.SellerAlipayNo = "";
            // The platform's sellerRemarkFlag is looked up under the key SellerFlag for this
            // platform, and the result is converted to an int.
            order.SellerFlag = ConvertService.ConvertToInt(Torvoza.Kingshop.NewDal.KS2_Commons.GetKeyChangeSystemValue(ConvertService.ConvertToString(orderDetail.sellerRemarkFlag), "SellerFlag", this._ksCustomerEx.PlatformID));

            order.PlatformID = this._ksCustomerEx.PlatformID;
            // Both converters ignore their argument and return fixed values: 2 for payment type
            // and 0 for invoice type.
            order.PaymentTypeID = ConvertPaymentType("");
            order.InvoiceTypeID = ConvertInvoiceType("");
            order.InvoiceTitle = "";
            order.InvoiceContent = "";
            order.Warehouse_No = this._ksCustomerEx.Warehouse_No;
            // Both times arrive as timestamps and are converted with the StampToDateTime
            // extension.
            order.RetailOrderDate = orderDetail.createdTime.StampToDateTime();
            order.PayTime = orderDetail.paidTime.StampToDateTime();
            order.LogisticsID = this._ksCustomerEx.LogisticsID;
            #region 是否是送货上门商品，根据官方信息
            bool DeliveryToDoor = false;
            // Any tag equal to HOME_DELIVERY, ignoring case, marks the order for delivery to the
            // door. The loop stops at the first match.
            foreach (string orderTag in orderDetail.orderTagList)
            {
                if (orderTag.Equals("HOME_DELIVERY", StringComparison.InvariantCultureIgnoreCase))
                {
                    DeliveryToDoor = true;
                    break;
                }
            }
            order.DeliveryToDoor = DeliveryToDoor;
            #endregion


            // One goods line is made per detail entry under each SKU, so a SKU with several detail
            // entries yields several lines.
            foreach (var skuInfo in orderDetail.skuList)
            {
                foreach (var sku in skuInfo.skuDetailList)
                {
                    KS2_RetailOrderGoodsInfo order_goods = new KS2_RetailOrderGoodsInfo();
                    order_goods.BarCode = sku.barcode;
                    // The line id is the MD5 of orderId_skuId_barcode, so downloading the same
                    // order again yields the same id for each line.
                    order_goods.EOrderGoodsID = (orderDetail.orderId + "_" + skuInfo.skuId + "_" + sku.barcode).ToMD5();

                    // Example: paidAmountPerSku 1990 and quantity 3 give 1990 * 3 / 100 = 59.70.
                    order_goods.TotalFee = (decimal)((double)sku.paidAmountPerSku * sku.quantity / 100d);
                    order_goods.WebGoodsName = sku.skuName;
                    order_goods.WebBarcodeNum = skuInfo.skuId;
                    order_goods.Quantity = sku.quantity;

                    order_goods.SkuPropertiesName = "";
                    order_goods.UnitPrice = (decimal)((double)sku.pricePerSku / 100d);
                    order_goods.DiscountPrice = (decimal)((double)sku.paidAmountPerSku / 100d);
                    // Discount is the ratio of paid price to list price, so 19.90 / 24.90 rounds
                    // to 0.80. A zero unit price skips the decimal division, which would throw,
                    // and Discount keeps its default.
                    if (order_goods.UnitPrice != 0)
                        order_goods.Discount = Math.Round(order_goods.DiscountPrice / order_goods.UnitPrice, 2);
                    order_goods.RefundID = "";
                    order_goods.RefundStatus = "";   //退货状态 【退款申请时-buyer_apply,退款成功-refund_success,退款关闭-refund_close,卖家拒绝-seller_refuse_buyer】
                    order.KS2_RetailOrderGoods.Add(order_goods);
                }
            }
            return order;
        }



        /// <summary>
        /// 转换发票类型
        /// ''' 1.	NOT_NEEDED 不需要发票
        ///''' 2.	PERSONAL 个人发票
        ///''' 3.	ENTERPRISE 公司发票
        /// </summary>
        private int ConvertNoteType(string noteType)
        {

            return 0;
        }

        private int ConvertPaymentType(string paymentType)
        {
            //0 未知方式
            //1 赊销
            //2 款到发货
            //3 挂款

            //NOT_NEEDED_NOW 暂不需要发票
            //PAYMENT_OFFLINE 线下支付
            //COLLECT_ON_DELIVERY 货到付款
            //INSTALLMENTS 分期付款
            //ONE_YUAN_PAYMENT 一元购
            return 2;
        }

        private int ConvertInvoiceType(string invoiceType)
        {
            return 0;
        }

        #endregion
    }
}
