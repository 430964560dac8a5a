/*
 * Downloads JingDong CZ retail orders for one shop through ApiClient and maps each platform order
 * to a KS2_RetailOrderInfo with goods lines and per-line promotions. Each page of mapped orders
 * goes to OrderProcess.SaveByList. The constructor decodes the shop's stored credentials onto the
 * shared KSCustomerEx, and the mapping later reads that object for the session key, platform,
 * logistics and warehouse. The two time-window downloads tag every batch of one run with the same
 * generated guid. An order whose mapping throws ExceptionHelper is logged and skipped, while any
 * other exception ends the run with Code -1.
 */
using Jd.ACES;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Torvoza.Kingshop.Api.JingDongCZ;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.NewDal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using CommonExtend;

namespace Kingshop.Api.JingDongCZ
{
    /// <summary>
    /// Implements IOrder for one shop, keeping the KSCustomerEx it was given for its lifetime.
    /// </summary>
    internal class Order : IOrder
    {
        private OrderProcess orderProcess;
        /// <summary>
        /// Used here only to insert KS2_EOrderDownloadLog records for orders whose mapping failed.
        /// </summary>
        protected readonly KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new KS2_RetailOrderStatusLog();

        public KSCustomerEx KSCustomerEx;

        public Order(KSCustomerEx ksCustomerEx)
        {
            this.KSCustomerEx = ksCustomerEx;
            // When the stored API info is found, AppKey, AppSecret and SessionKey are decoded with
            // the global key and IV and written onto the caller's object. This happens before
            // OrderProcess is built, so it receives the decoded values. If no record is found,
            // those fields keep what the caller set.
            var ksCustomer = new Torvoza.Kingshop.NewDal.KS2_Customer().GetApiInfo(ksCustomerEx.KSCustomer_ID);
            if (ksCustomer != null)
            {
                ksCustomerEx.AppKey = Common.Decode(ksCustomer["AppKey"]?.ToString(), GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                ksCustomerEx.AppSecret = Common.Decode(ksCustomer["AppSecret"]?.ToString(), GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                ksCustomerEx.SessionKey = Common.Decode(ksCustomer["SessionKey"]?.ToString(), GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            }
            this.orderProcess = new OrderProcess(ksCustomerEx);
        }

        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            ApiResult result = new ApiResult();
            // A MinValue bound means "not given": the window defaults to today's midnight through
            // tomorrow's midnight.
            if (timeFrom == DateTime.MinValue) timeFrom = DateTime.Now.Date;
            if (timeTo == DateTime.MinValue)
            {
                timeTo = DateTime.Now.Date.AddDays(1);
            }
            // One guid per run, passed to every SaveByList call so all batches of this download
            // share it.
            var guid = Guid.NewGuid().ToString();
            try
            {
                ApiClient Api = new ApiClient(KSCustomerEx.KSCustomer_ID, Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "JCloudServiceUrl"));
                var newOrderCount = Api.QueryOrdersCount(timeFrom, timeTo);
                var pageSize = 50;
                var pageNumber = 0;
                var orderList = new List<Kingshop.Entity.KS2_RetailOrderInfo>();
                // The page count follows the reported total: for 120 orders, pages 1, 2 and 3 are
                // fetched (0, 50 and 100 are below 120), and the loop stops at 150. A null count
                // is treated as 0, so nothing is fetched.
                while (pageNumber * pageSize < (newOrderCount ?? 0))
                {
                    pageNumber = pageNumber + 1;
                    // This call takes pageSize before pageNumber, the reverse of
                    // Searchoutboundorder.
                    var trades = Api.QueryAllOrders(timeFrom, timeTo, pageSize, pageNumber);
                    // A null page stops paging, and pages saved before it stay saved.
                    if (trades == null)
                    {
                        break;
                    }

                    foreach (var item in trades)
                    {
                        if (item != null)
                        {
                            try
                            {
                                var order = SaveOrder(item, guid);
                                orderList.Add(order);
                            }
                            catch (ExceptionHelper ex)
                            {
                                var eorderid = ConvertService.ConvertToString(item.customOrderId);
                                var downLog = new Kingshop.Entity.KS2_EOrderDownloadLog
                                {
                                    EOrderID = eorderid,
                                    KSCustomer_ID = KSCustomerEx.KSCustomer_ID,
                                    CreatedTime = DateTime.Now,
                                    Msg = ex.Message
                                };
                                _dalKS2_RetailOrderStatusLog.InsertAsync(downLog);
                                Log.SaveLog("下载零售订单异常", $"线上订单号:{eorderid}. {ex.Message}({ConvertService.ConvertToString(ex.errorCode)})");
                            }
                        }
                    }

                    // Each page is saved and the list cleared, so each SaveByList call gets at
                    // most one page of orders.
                    orderProcess.SaveByList(orderList, guid);
                    orderList.Clear();
                }

                if (orderList.Count > 0)
                {
                    orderProcess.SaveByList(orderList, guid);
                    orderList.Clear();
                }

                result.Code = 1;
            }
            catch (System.Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                Log.SaveLog("京东厂直线上订单下载", ex);
            }
            return result;
        }

        /// <summary>
        /// Download by explicit order IDs is not available for this platform.
        /// </summary>
        public ApiResult Download(List<string> eOrderIDList)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Fetches out-of-warehouse orders from the ten days before timeTo, paging from 1 until the
        /// API returns null or an empty page. Each page is saved like in the windowed Download.
        /// </summary>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            // The client is created outside the try, so a failure here reaches the caller as an
            // exception instead of Code -1.
            var Api = new ApiClient(KSCustomerEx.KSCustomer_ID, Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "JCloudServiceUrl"));
            ApiResult result = new ApiResult();
            var guid = Guid.NewGuid().ToString();
            try
            {
                var pageNumber = 1;
                var pageSize = 50;
                var orderList = new List<KS2_RetailOrderInfo>();
                while (true)
                {
                    var trades = Api.Searchoutboundorder(timeTo.AddDays(-10), timeTo, pageNumber, pageSize);
                    if (trades == null || trades.Count == 0)
                    {
                        break;
                    }

                    foreach (var item in trades)
                    {
                        if (item != null)
                        {
                            try
                            {
                                var order = SaveOrder(item, guid);
                                orderList.Add(order);
                            }
                            catch (ExceptionHelper ex)
                            {
                                var eorderid = ConvertService.ConvertToString(item.customOrderId);
                                var downLog = new Kingshop.Entity.KS2_EOrderDownloadLog
                                {
                                    EOrderID = eorderid,
                                    KSCustomer_ID = KSCustomerEx.KSCustomer_ID,
                                    CreatedTime = DateTime.Now,
                                    Msg = ex.Message
                                };
                                _dalKS2_RetailOrderStatusLog.InsertAsync(downLog);
                                Log.SaveLog("下载零售订单异常", $"线上订单号:{eorderid}. {ex.Message}({ConvertService.ConvertToString(ex.errorCode)})");
                            }
                        }
                    }
                    // The page number advances before the save, and orders from the current page
                    // are saved in the same pass.
                    pageNumber++;
                    orderProcess.SaveByList(orderList, guid);
                    orderList.Clear();
                }
            }
            catch (System.Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                Log.SaveLog("京东厂直线上订单下载", ex);
            }
            return result;
        }

        /// <summary>
        /// Maps one platform order into an unsaved entity; it is persisted later by SaveByList.
        /// Goods lines get IDs in list order.
        /// </summary>
        private KS2_RetailOrderInfo SaveOrder(OrderInfoResultModel order, string GuidStr)
        {
            var obj = Trade2Entity(order);
            obj.IsFx = false;
            int i = 0;
            foreach (var item in order.orderDetailList)
            {
                i++;
                // The 1-based line number is padded to five digits. For example, EOrderID "123"
                // and the second line give "12300002".
                var orderGoodsID = obj.EOrderID + i.ToString().PadLeft(5, '0');
                var orderGoods = TradeOrder2Entity(item, order);
                orderGoods.EOrderGoodsID = orderGoodsID;
                obj.KS2_RetailOrderGoods.Add(orderGoods);

            }
            obj.PromotionDetails = TradePromotion2Entity(order);

            return obj;
        }

        /// <summary>
        /// Builds the order header. Money fields arrive in hundredths and are divided by 100.
        /// Receiver data is decrypted with the shop's session key when possible.
        /// </summary>
        private KS2_RetailOrderInfo Trade2Entity(OrderInfoResultModel order)
        {
            var result = new KS2_RetailOrderInfo();
            result.EOrderID = order.customOrderId.ToString();
            result.BuyerRemark = order.orderRemark;
            result.KSCustomer_ID = KSCustomerEx.KSCustomer_ID;
            result.BuyerNo = order.pin;
            result.PaymentTypeID = ConvertPaymentType(order.paymentCategory);
            // For example, a totalCarriage of 1250 gives a PostFee of 12.50. A value that cannot
            // be converted becomes 0.
            result.PostFee = UstomConvert.ToDecimal(order.totalCarriage, decimal.Zero) / 100;

            // The pay amount is recorded as the cash-on-delivery amount only for COD orders
            // (payment type 1).
            if (result.PaymentTypeID == 1)
            {
                result.CodPaymentAmount = UstomConvert.ToDecimal(order.pay, decimal.Zero) / 100;
            }

            result.PaymentAmount = UstomConvert.ToDecimal(order.pay, decimal.Zero) / 100;

            Kingshop.Api.Jingdong.OrderDecrypt dec = new Kingshop.Api.Jingdong.OrderDecrypt(KSCustomerEx);
            Kingshop.Api.Jingdong.orderSensitiveInfo info = new Kingshop.Api.Jingdong.orderSensitiveInfo();
            info.receiver_mobile = order.telephone;
            info.receiver_telephone = order.telephone;
            info.receiver_address = order.address;
            info.receiver_name = order.consigneeName;
            // Phone, address and name are sent together in one item for decryption. The first
            // result, if any, supplies the plain values.
            List<Kingshop.Api.Jingdong.orderSensitiveInfo> dres = dec.DecryptValue(new List<Kingshop.Api.Jingdong.orderSensitiveInfo>() { info }, KSCustomerEx.SessionKey);
            if (dres.Count > 0)
            {
                result.ReceiverNameOriginal = dres[0].receiver_name;
                // Search indexes for the name and address are computed with TDEClient from UTF-8
                // bytes and a fixed index key.
                result.ReceiverNameStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(dres[0].receiver_name), Encoding.UTF8.GetBytes("INDEX_KEY_000000"));
                result.ReceiverAddressStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(dres[0].receiver_address), Encoding.UTF8.GetBytes("INDEX_KEY_000000"));
                result.ReceiverAddressOriginal = dres[0].receiver_address;
            }
            else
            {
                result.ReceiverNameOriginal = order.consigneeName;
                result.ReceiverNameStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(order.consigneeName), Encoding.UTF8.GetBytes("INDEX_KEY_000000"));
                result.ReceiverAddressStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(order.address), Encoding.UTF8.GetBytes("INDEX_KEY_000000"));
                result.ReceiverAddressOriginal = order.address;
            }
            // This converted status is overwritten with 2 further down for COD orders.
            result.OrderStatusID = orderProcess.ConvertOrderStatusID(order.orderState.ToString());
            result.SellerRemark = order.memoByVendor;
            result.Modi_Date = null;
            result.BuyerAlipayNo = "";
            result.ReceiverNameEncrypt = order.consigneeName;
            result.ReceiverState = order.provinceName;
            result.ReceiverCity = order.cityName;
            result.ReceiverDistrict = order.countyName;
            // If the county name is empty, the town name fills the district.
            if (string.IsNullOrEmpty(result.ReceiverDistrict))
            {
                result.ReceiverDistrict = order.townName;
            }
            result.ReceiverAddressEncrypt = order.address;
            result.ReceiverZip = "";
            // A phone value exactly 70 characters long is stored unchanged as both the encrypted
            // value and the string index. Otherwise, the index comes from the decrypted mobile,
            // and isEncryptData decides whether the raw value goes to the encrypted or the plain
            // field.
            if (order.phone?.Length == 70)
            {
                result.ReceiverMobileEncrypt = order.phone;
                result.ReceiverMobileStringIndex = order.phone;
            }
            else
            {
                if (dres.Count > 0 && !string.IsNullOrEmpty(dres[0].receiver_mobile))
                {
                    result.ReceiverMobileStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(dres[0].receiver_mobile), Encoding.UTF8.GetBytes("INDEX_KEY_000000"));
                }
                if (TDEClient.isEncryptData(order.phone))
                    result.ReceiverMobileEncrypt = order.phone;
                else
                    result.ReceiverMobile = order.phone;
            }
            // The telephone follows the same 70-character rule as the mobile, using the decrypted
            // telephone for the index.
            if (order.telephone?.Length == 70)
            {
                result.ReceiverPhoneEncrypt = order.telephone;
                result.ReceiverPhoneStringIndex = order.telephone;
            }
            else
            {
                if (dres.Count > 0 && !string.IsNullOrEmpty(dres[0].receiver_telephone))
                {
                    result.ReceiverPhoneStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(dres[0].receiver_telephone), Encoding.UTF8.GetBytes("INDEX_KEY_000000"));
                }
                if (TDEClient.isEncryptData(order.telephone))
                    result.ReceiverPhoneEncrypt = order.telephone;
                else
                    result.ReceiverPhone = order.telephone;
            }
            result.BuyerEmail = "";
            result.SellerAlipayNo = "";
            result.PlatformID = KSCustomerEx.PlatformID;
            result.NoteTypeID = 0;
            // COD orders always get status 2, whatever the platform state was.
            if (result.PaymentTypeID == 1)
                result.OrderStatusID = 2;
            result.InvoiceTypeID = 0;
            result.InvoiceTitle = "";
            result.InvoiceContent = "";
            result.InvoicCode = "";
            // For "sop" delivery with COD, the logistics company is looked up from platform 43
            // rows with PlatformCode '2087'. If no row matches, LogisticsID is left unset. In
            // every other case the shop's default LogisticsID is used and ExpressNo is blanked.
            if (KSCustomerEx.DeliveryType.Equals("sop") && result.PaymentTypeID == 1)
            {
                var dt = new KS2_Logistics().SelectLogisticsAddByPlatformID(43).Tables[0];
                var dataRows = dt.Select(string.Format("PlatformCode = '2087'", new object[0]));
                if (dataRows.Length != 0)
                {
                    result.LogisticsID = dataRows[0]["LogisticsID"].ToString();
                    result.EExpressType = 0;
                }
            }
            else
            {
                result.LogisticsID = KSCustomerEx.LogisticsID;
                result.ExpressNo = "";
            }
            result.EExpressType = 0;
            // orderCreateDate is a timestamp and is converted with StampToDateTime.
            result.RetailOrderDate = order.orderCreateDate.StampToDateTime();
            result.FinishTime = null;
            result.PayTime = null;
            result.StoreOrder = "";
            result.SendTime = null;
            // ReceiverMobile is set only when the phone was not judged encrypted, so this copy can
            // be empty.
            result.ReceiverMobileYJ = result.ReceiverMobile;
            result.ReceiverAddressOriginal = result.ReceiverAddress;
            result.ReceiverNameOriginal = result.ReceiverName;
            result.Warehouse_No = this.KSCustomerEx.Warehouse_No;
            return result;
        }

        /// <summary>
        /// Creates one promotion record per goods line, holding only that line's discount (divided
        /// by 100) and its SKU.
        /// </summary>
        private List<KS2_RetailOrderPromotion> TradePromotion2Entity(OrderInfoResultModel order)
        {
            var result = new List<KS2_RetailOrderPromotion>();
            foreach (var item in order.orderDetailList)
            {
                var obj = new KS2_RetailOrderPromotion();
                obj.RetailOrderID = "";
                obj.PromotionName = "";
                obj.DiscountAmount = UstomConvert.ToDecimal(item.discount, decimal.Zero) / 100;
                obj.GiftItemName = "";
                obj.GiftItemQuantity = 0;
                obj.SkuID = item.sku;
                result.Add(obj);
            }
            return result;
        }

        /// <summary>
        /// Maps one goods line. DiscountPrice spreads the order's paid amount over the lines by
        /// their jdPrice share.
        /// </summary>
        private KS2_RetailOrderGoodsInfo TradeOrder2Entity(OrderDetailList item, OrderInfoResultModel order)
        {
            var result = new KS2_RetailOrderGoodsInfo();
            // wareNum goes through Convert.ToInt16, so a quantity above 32767 throws
            // OverflowException. Unit price and TotalFee use jdPrice as received, without dividing
            // by 100.
            result.TotalFee = (decimal)Convert.ToInt16(item.wareNum) * Convert.ToDecimal(item.jdPrice);
            result.WebGoodsName = item.wareName;
            result.BarCode = item.sku;
            result.Quantity = item.wareNum;
            result.SkuPropertiesName = "";
            // DiscountPrice is the item jdPrice scaled by the order's pay-to-jdPrice ratio, then
            // divided by 100. It is 0 when the order jdPrice is 0, which avoids dividing by zero.
            result.DiscountPrice = Convert.ToDecimal(order.jdPrice) == 0 ? 0 : (order.pay / order.jdPrice * (Convert.ToDecimal(item.jdPrice))) / 100;
            result.UnitPrice = Convert.ToDecimal(item.jdPrice);
            result.Discount = 1;
            result.RefundID = item.roId.ToString();
            // State 23 means waiting for seller approval. Otherwise refundSourceFlag 1 maps to
            // SUCCESS, any other non-zero flag to WAIT_SELLER_AGREE, and 0 leaves RefundStatus
            // unset.
            if (order.orderState == 23)
            {
                result.RefundStatus = "WAIT_SELLER_AGREE";
            }
            else if (order.refundSourceFlag != 0)
            {
                result.RefundStatus = order.refundSourceFlag == 1 ? "SUCCESS" : "WAIT_SELLER_AGREE";
            }
            result.SkuID = item.sku;
            result.WebBarcodeNum = item.sku;
            return result;
        }

        /// <summary>
        /// Only "COD", in any letter case, maps to 1; everything else maps to 2. A null value
        /// throws on ToUpper, and since that is not ExceptionHelper, it ends the download run.
        /// </summary>
        private int ConvertPaymentType(string paymentType)
        {
            switch (paymentType.ToUpper())
            {
                case "COD": return 1;
                case "NON_COD": return 2;
                default: return 2;
            }
        }
    }
}
