/*
 * Downloads one customer's XiaoHongShu after-sale orders that have exchanged SKUs and stores them
 * as OnlineExchange rows. Download walks the requested range in 30-minute slices, and for each
 * slice GetOnlineExchange pages through the after-sale list, fetches each order's detail and
 * receiver, and builds one row per exchanged SKU. GetPackageReceiverInfo resolves the receiver,
 * decrypting masked fields through XiaoHongShuSafeController, and GetOnlineNewReceiveInfo packs
 * the results into caret-delimited buyer columns. After each non-empty slice the rows are saved
 * and retail orders are auto-merged, then the slice end is saved as the progress mark.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Kingshop.Safe.Controller;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Api.XiaoHongShu
{
    public class Exchange : IExchange
    {
        /// <summary>
        /// Supplies the customer ID stamped on every row and the platform code written to the log.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Bound to this customer in the constructor; besides the API calls it provides the AppId,
        /// AppSecret and AccessToken passed to the decryption call.
        /// </summary>
        private readonly XhsClient2 _apiClient;
        private readonly DataTable _dtBarcode;
        /// <summary>
        /// Supplies the empty OnlineExchange schema and saves each slice's rows.
        /// </summary>
        private readonly KS2_OnlineExchange _dalKS2_OnlineExchange = new KS2_OnlineExchange();
        private readonly KS2_RetailOrderProcess _dalKS2_RetailOrderProcess = new KS2_RetailOrderProcess();

        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();
        /// <summary>
        /// Holds the per-customer progress mark written after each slice.
        /// </summary>
        private readonly KS2_Options dalKS2_Options = new KS2_Options();

        /// <summary>
        /// Both fields are built from ksCustomerEx, so it must not be null; the client is bound to
        /// its KSCustomer_ID.
        /// </summary>
        public Exchange(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new XhsClient2(ksCustomerEx.KSCustomer_ID);
        }

        /// <summary>
        /// 下载换货单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            // Code keeps its constructed value until the loop finishes (1) or an exception is
            // caught (-1).
            var result = new ApiResult();
            var sbLog = new StringBuilder();
            sbLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}]小红书[{4}]平台换货单，参数：timeFrom={2}，timeTo={3}", Utils.DateTimeNowString(),
                _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss"), _ksCustomerEx.PlatformCode));
            try
            {
                var intCount = 0;

                // The test is inclusive, so equal bounds still make one query over a zero-length
                // slice. Example: 10:00 to 10:45 runs 10:00–10:30, then 10:30–10:45 with the end
                // capped, then timeFrom becomes 11:00 and the loop exits.
                while (timeFrom <= timeTo)
                {
                    var dTimeSpeed = timeFrom.AddMinutes(30);

                    DataTable dtKS2_OnlineExchange = GetOnlineExchange(timeFrom, dTimeSpeed > timeTo ? timeTo : dTimeSpeed);

                    // Empty slices skip saving and merging but still advance the progress mark.
                    if (dtKS2_OnlineExchange != null && dtKS2_OnlineExchange.Rows.Count > 0)
                    {
                        _dalKS2_OnlineExchange.SaveOnlineExchange(dtKS2_OnlineExchange);
                        // Merging runs after every saved slice rather than once at the end, so
                        // rows saved before a later exception have already been merged.
                        new KS2_RetailOrderProcess().AutoMergeRetailOrders(_ksCustomerEx.KSCustomer_ID, true);
                        intCount += dtKS2_OnlineExchange.Rows.Count;
                    }

                    // Advancing to the uncapped end is what ends the loop after the last, capped
                    // slice.
                    timeFrom = dTimeSpeed;

                    // The progress mark is written after every slice, so an exception leaves it at
                    // the last finished slice. On the final slice it holds the capped end, which
                    // never lies after timeTo.
                    dalKS2_Options.SaveOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.XiaoHongShuLastDownExchangeTime, (dTimeSpeed > timeTo ? timeTo : dTimeSpeed).ToString("yyyy-MM-dd HH:mm:ss"));
                }

                // intCount counts rows, so one after-sale order with several exchanged SKUs adds
                // one per SKU.
                sbLog.AppendLine(string.Format("[{0}]共下载{1}个换货单", Utils.DateTimeNowString(), intCount));
                result.Code = 1;
            }
            catch (Exception ex)
            {
                // Any exception from a slice, the API client or the DAL stops the whole download;
                // the message goes to the caller and the stack trace only to the log.
                result.Code = -1;
                result.Msg = ex.Message;
                sbLog.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sbLog.AppendLine(ex.Message);
                sbLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Writing the log in finally leaves a record on both success and failure.
                sbLog.AppendLine();
                sbLog.AppendLine();
                Log.SaveLog(sbLog.ToString());
            }

            return result;
        }

        /// <summary>
        /// 取得应该导入的
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        private DataTable GetOnlineExchange(DateTime timeFrom, DateTime timeTo)
        {
            // Clone copies the column schema without rows, giving an empty table with the
            // OnlineExchange columns.
            var dt = _dalKS2_OnlineExchange.GetOnlineExchangeEmpty().Clone();
            dt.TableName = "OnlineExchange";

            var isSearch = true;
            var currIndex = 0;
            // Page size 50 is also the divisor in the page count below.
            var showCount = 50;
            var pageTotal = 0;
            while (isSearch)
            {
                currIndex += 1;

                // Pages are 1-based because currIndex is incremented before the first request.
                var list = _apiClient.GetAfterSaleInfosList(timeFrom, timeTo, 2, currIndex, showCount, new List<int>() { 2 });

                //最大页数
                if (currIndex == 1)
                {
                    // Ceiling division, done once from the first page. Example: totalCount 120
                    // gives 120 / 50 = 2 with remainder 20, so 3 pages; 100 gives exactly 2.
                    pageTotal = (int)(list.totalCount % showCount == 0 ? list.totalCount / showCount : list.totalCount / showCount + 1);
                }

                // The flag is cleared before the current page is processed, so the last page's
                // items are still read; with a total of 0 only the first page is requested.
                if (pageTotal == 0 || pageTotal <= currIndex)
                {
                    isSearch = false;
                }

                foreach (AfterSaleBasicInfoModel baseInfo in list.afterSaleBasicInfos)
                {
                    // Two more API calls per after-sale order, so a full page of 50 makes up to
                    // 101 requests.
                    var returnDetail = _apiClient.GetAfterSaleInfo(baseInfo.returnsId);
                    // The after-sale returnsId goes in the orderId field of the receiver query,
                    // paired with the openAddressId from the detail.
                    var receiverInfos = _apiClient.GetPackageReceiverInfo(new List<ReceiverQueriesModel> {
                        new ReceiverQueriesModel() { openAddressId = returnDetail.afterSaleInfo.openAddressId, orderId = returnDetail.afterSaleInfo.returnsId } }, true);
                    // Resolved once per after-sale order and shared by all of its rows.
                    var receiver = GetPackageReceiverInfo(receiverInfos);
                    // One row per exchanged SKU; an order with an empty exchange SKU list adds no
                    // rows.
                    foreach (var sku in returnDetail.afterSaleInfo.exchangeSKUs)
                    {
                        var newRow = dt.NewRow();
                        newRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                        newRow["AlipayNo"] = returnDetail.afterSaleInfo.orderId;
                        // The SKU suffix is added only when needed to keep IDs distinct: returnsId
                        // R1 with exchanged SKUs S1 and S2 gives R1_S1 and R1_S2, and with one SKU
                        // it stays R1.
                        newRow["DisputeID"] = returnDetail.afterSaleInfo.exchangeSKUs.Count > 1 ? returnDetail.afterSaleInfo.returnsId + "_" + sku.skuId : returnDetail.afterSaleInfo.returnsId;
                        newRow["RefundID"] = returnDetail.afterSaleInfo.returnsId;

                        // Exchanged and original SKUs are paired by position; AfterSaleSKUModel
                        // does not override Equals, so IndexOf finds this exact instance. With one
                        // original and two exchanged SKUs, the second falls back to skus[0]; an
                        // empty skus list makes skus[0] throw.
                        if (returnDetail.afterSaleInfo.skus.Count > returnDetail.afterSaleInfo.exchangeSKUs.IndexOf(sku))
                        {
                            var curr = returnDetail.afterSaleInfo.skus[returnDetail.afterSaleInfo.exchangeSKUs.IndexOf(sku)];
                            // Hashed with ToMD5 from orderId, the paired original skuId and its
                            // barcode joined by underscores.
                            newRow["BizOrderID"] = (returnDetail.afterSaleInfo.orderId + "_" + curr.skuId + "_" + curr.barcode).ToMD5();
                        }
                        else
                        {
                            newRow["BizOrderID"] = (returnDetail.afterSaleInfo.orderId + "_" + returnDetail.afterSaleInfo.skus[0].skuId + "_" + returnDetail.afterSaleInfo.skus[0].barcode).ToMD5();
                        }

                        // The platform's raw after-sale status code is stored without mapping.
                        newRow["Status"] = returnDetail.afterSaleInfo.status;
                        newRow["BuyerLogisticNo"] = returnDetail.logisticsInfo?.afterSale?.expressNo;
                        newRow["BuyerLogisticName"] = returnDetail.logisticsInfo?.afterSale?.expressCompanyName;
                        newRow["Reason"] = returnDetail.afterSaleInfo.desc;
                        newRow["Num"] = sku.appliedCount;
                        newRow["Price"] = sku.price;
                        newRow["GoodStatus"] = "2";
                        newRow["Created"] = returnDetail.afterSaleInfo.applyTime.StampToDateTime();
                        newRow["Modified"] = returnDetail.afterSaleInfo.updatedAt.StampToDateTime();

                        // Uses the same positional pairing as BizOrderID, so the bought barcode
                        // comes from the same original SKU.
                        if (returnDetail.afterSaleInfo.skus.Count > returnDetail.afterSaleInfo.exchangeSKUs.IndexOf(sku))
                        {
                            newRow["BoughtBarcode"] = returnDetail.afterSaleInfo.skus[returnDetail.afterSaleInfo.exchangeSKUs.IndexOf(sku)].skuERPCode;
                        }
                        else
                        {
                            newRow["BoughtBarcode"] = returnDetail.afterSaleInfo.skus[0].skuERPCode;
                        }

                        // The exchange barcode and title come from the exchanged SKU, while the
                        // bought barcode comes from its original.
                        newRow["ExchangeBarcode"] = sku.skuERPCode;
                        newRow["Title"] = sku.skuName;

                        // Buyer columns are written only when the receiver has the needed fields;
                        // otherwise they stay unset.
                        GetOnlineNewReceiveInfo(newRow, receiver);

                        dt.Rows.Add(newRow);
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Reads only the first receiver entry; a null or empty result returns a receiver with no
        /// fields set.
        /// </summary>
        private KS2_RetailOrderInfo GetPackageReceiverInfo(ReceiverInfosModel _info)
        {
            KS2_RetailOrderInfo receiver = new KS2_RetailOrderInfo();
            if (_info != null && _info.receiverInfos.Count > 0)
            {
                receiver.EOrderID = _info.receiverInfos[0].orderId;

                var isEncrypt = false;
                OMSDecryptOrderInfo decryptOrderInfo = new OMSDecryptOrderInfo();
                // Name, address and phone are handled alike: an encrypted value is kept with its
                // search index and queued for decryption, and a plain one is stored directly.
                if (XiaoHongShuSafeController.IsEncryptData(_info.receiverInfos[0].receiverName))
                {
                    isEncrypt = true;
                    receiver.ReceiverNameEncrypt = _info.receiverInfos[0].receiverName;
                    receiver.ReceiverNameStringIndex = XiaoHongShuSafeController.GetIndexData(_info.receiverInfos[0].receiverName);
                    decryptOrderInfo.name = receiver.ReceiverNameEncrypt;
                }
                else
                {
                    receiver.ReceiverName = _info.receiverInfos[0].receiverName;
                }

                if (XiaoHongShuSafeController.IsEncryptData(_info.receiverInfos[0].receiverAddress))
                {
                    isEncrypt = true;
                    receiver.ReceiverAddressEncrypt = _info.receiverInfos[0].receiverAddress;
                    receiver.ReceiverAddressStringIndex = XiaoHongShuSafeController.GetIndexData(_info.receiverInfos[0].receiverAddress);
                    decryptOrderInfo.detailAddress = receiver.ReceiverAddressEncrypt;
                }
                else
                {
                    receiver.ReceiverAddress = _info.receiverInfos[0].receiverAddress;
                }

                if (XiaoHongShuSafeController.IsEncryptData(_info.receiverInfos[0].receiverPhone))
                {
                    isEncrypt = true;
                    receiver.ReceiverMobileEncrypt = _info.receiverInfos[0].receiverPhone;
                    receiver.ReceiverMobileStringIndex = XiaoHongShuSafeController.GetIndexData(_info.receiverInfos[0].receiverPhone);
                    // The phone value fills both the mobile and the phone fields, encrypted or
                    // not.
                    receiver.ReceiverPhoneEncrypt = receiver.ReceiverMobileEncrypt;
                    receiver.ReceiverPhoneStringIndex = receiver.ReceiverMobileStringIndex;
                    decryptOrderInfo.mobile = receiver.ReceiverMobileEncrypt;
                }
                else
                {
                    receiver.ReceiverMobile = _info.receiverInfos[0].receiverPhone;
                    receiver.ReceiverPhone = _info.receiverInfos[0].receiverPhone;
                }

                //解密
                if (isEncrypt)
                {
                    decryptOrderInfo.EorderId = receiver.EOrderID;
                    // One decryption call covers all queued fields, keyed by the first entry's
                    // orderId.
                    decryptOrderInfo = XiaoHongShuSafeController.SingOrderDesensitise(_apiClient.AppId, _apiClient.AppSecret, _apiClient.AccessToken, decryptOrderInfo);
                    //替换

                    if (!string.IsNullOrWhiteSpace(decryptOrderInfo.name) && !XiaoHongShuSafeController.IsEncryptData(decryptOrderInfo.name))
                    {
                        receiver.ReceiverName = decryptOrderInfo.name;
                    }

                    if (!string.IsNullOrWhiteSpace(decryptOrderInfo.detailAddress) && !XiaoHongShuSafeController.IsEncryptData(decryptOrderInfo.detailAddress))
                    {
                        receiver.ReceiverAddress = decryptOrderInfo.detailAddress;
                    }

                    if (!string.IsNullOrWhiteSpace(decryptOrderInfo.mobile) && !XiaoHongShuSafeController.IsEncryptData(decryptOrderInfo.mobile))
                    {
                        receiver.ReceiverPhone = decryptOrderInfo.mobile;
                        receiver.ReceiverMobile = decryptOrderInfo.mobile;
                    }
                }

                // Region names are copied as given and never decrypted.
                receiver.ReceiverState = _info.receiverInfos[0].receiverProvinceName;
                receiver.ReceiverCity = _info.receiverInfos[0].receiverCityName;
                receiver.ReceiverDistrict = _info.receiverInfos[0].receiverDistrictName;
            }

            return receiver;
        }

        /// <summary>
        /// Packs each buyer field as plain^^^encrypted^^^index, so the column always has three
        /// parts. Example: a plain mobile A with no encryption gives A^^^^^^, and one left
        /// undecrypted gives ^^^E^^^I.
        /// </summary>
        private static void GetOnlineNewReceiveInfo(DataRow newRow, KS2_RetailOrderInfo receiverInfo)
        {
            if (!string.IsNullOrWhiteSpace(receiverInfo.ReceiverMobile) || !string.IsNullOrWhiteSpace(receiverInfo.ReceiverMobileEncrypt))
            {
                var mobileStr = receiverInfo.ReceiverMobile;

                if (!string.IsNullOrWhiteSpace(receiverInfo.ReceiverMobileEncrypt))
                {
                    mobileStr += "^^^" + receiverInfo.ReceiverMobileEncrypt + "^^^" + receiverInfo.ReceiverMobileStringIndex;
                }
                else
                {
                    mobileStr += "^^^^^^";
                }

                newRow["BuyerPhone"] = mobileStr;
            }

            if (!string.IsNullOrWhiteSpace(receiverInfo.ReceiverName) || !string.IsNullOrWhiteSpace(receiverInfo.ReceiverNameEncrypt))
            {
                var nameStr = receiverInfo.ReceiverName;

                if (!string.IsNullOrWhiteSpace(receiverInfo.ReceiverNameEncrypt))
                {
                    nameStr += "^^^" + receiverInfo.ReceiverNameEncrypt + "^^^" + receiverInfo.ReceiverNameStringIndex;
                }
                else
                {
                    nameStr += "^^^^^^";
                }

                newRow["BuyerName"] = nameStr;
            }

            // An address needs a state or city plus an address in either form, and it holds seven
            // parts: state, city, district, street, address, encrypted address and index.
            // ReceiverStreet is not set by GetPackageReceiverInfo, so that part is empty for rows
            // built here.
            if ((!string.IsNullOrWhiteSpace(receiverInfo.ReceiverState) || !string.IsNullOrWhiteSpace(receiverInfo.ReceiverCity))
                && (!string.IsNullOrWhiteSpace(receiverInfo.ReceiverAddress) || !string.IsNullOrWhiteSpace(receiverInfo.ReceiverAddressEncrypt)))
            {
                var addrStr = receiverInfo.ReceiverState + "^^^" + receiverInfo.ReceiverCity + "^^^" + receiverInfo.ReceiverDistrict + "^^^" + receiverInfo.ReceiverStreet + "^^^" + receiverInfo.ReceiverAddress;

                if (!string.IsNullOrWhiteSpace(receiverInfo.ReceiverAddressEncrypt))
                {
                    addrStr += "^^^" + receiverInfo.ReceiverAddressEncrypt + "^^^" + receiverInfo.ReceiverAddressStringIndex;
                }
                else
                {
                    addrStr += "^^^^^^";
                }

                newRow["BuyerAddress"] = addrStr;
            }
        }
    }
}
