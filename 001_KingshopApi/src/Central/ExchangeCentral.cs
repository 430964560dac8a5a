/*
 * Downloads a shop's exchange and resend after-sales records from the central API for a time
 * window and saves them. Download calls GetOnlineExchange, which pages through
 * ApiClient.GetRefundGoods. It puts items with refundType "3" into an OnlineExchange table and
 * items with "4" into an OnlineResendInfo table of the same schema. FillOnlineDataTable maps each
 * item to a row, and GetOnlineNewReceiveInfo adds the new receiver fields. Download then rewrites
 * receiver info from the original orders, saves the exchanges and merges retail orders. It saves
 * resends only when the shop option allows it, and it saves a single log built along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Kingshop.Dal;
using Kingshop.Entity;
using CommonExtend;
using Torvoza.Kingshop.Commons;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Kingshop.Safe.Controller;

namespace Kingshop.Api.Central
{
    public class ExchangeCentral : Kingshop.IApi.IExchange
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;

        private readonly KS2_OnlineExchange _dalKS2_OnlineExchange = new KS2_OnlineExchange();
        private readonly KS2_RetailOrderProcess _dalKS2_RetailOrderProcess = new KS2_RetailOrderProcess();
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();
        /// <summary>
        /// A per-instance cache of barcode rows filled by GetBarcodeByWebBarcodeNum. It stays null
        /// until the first database hit and lives as long as this object.
        /// </summary>
        private DataTable _dtBarcode;

        /// <summary>
        /// Platforms whose encrypted receiver values are kept together with an index value. On any
        /// other platform, a receiver field that carries ciphertext is blanked in
        /// GetOnlineNewReceiveInfo.
        /// </summary>
        private List<int> canGetIndexDataPlatform = new List<int>() { (int)(KSPlatform.蜜芽) };

        public ExchangeCentral(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// 下载线上换货单、补寄单
        /// </summary>
        /// <param name="timeFrom">订单下载起始时间</param>
        /// <param name="timeTo">订单下载结束时间</param>
        /// <returns></returns>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            // Code is 1 when the whole run finishes, and -1 with the exception message otherwise.
            // This method does no rollback, so exchanges saved before a later failure stay saved.
            ApiResult apiResult = new ApiResult();

            StringBuilder sbLog = new StringBuilder();
            sbLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}]中台[{4}]平台换货单、补寄单，参数：timeFrom={2}，timeTo={3}",
                Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss"), _ksCustomerEx.PlatformCode));

            try
            {
                #region 换货单、补寄单

                DataSet dsOnline = GetOnlineExchange(timeFrom, timeTo);

                // These names must match the TableName values set in GetOnlineExchange. Otherwise
                // the lookup returns null and that part is skipped.
                DataTable dtOnlineExchange = dsOnline.Tables["OnlineExchange"];
                DataTable dtOnlineResendInfo = dsOnline.Tables["OnlineResendInfo"];

                int intCount = 0;
                if (dtOnlineExchange != null && dtOnlineExchange.Rows.Count > 0)
                {
                    //中台换货单用原始订单收货人信息覆盖订单、代发单上的收获人信息
                    dtOnlineExchange = _dalKS2_OnlineExchange.UpdateExchangeReceiverInfoByOriginalOrder(dtOnlineExchange);
                    // The table returned by the receiver update is the one saved, so the save must
                    // come after that call. Orders are merged only after the save, and only when
                    // there was at least one exchange.
                    _dalKS2_OnlineExchange.SaveOnlineExchange(dtOnlineExchange);
                    //自动合并订单
                    new KS2_RetailOrderProcess().AutoMergeRetailOrders(_ksCustomerEx.KSCustomer_ID, true);  //必须
                    intCount = dtOnlineExchange.Rows.Count;
                }
                sbLog.AppendLine(string.Format("[{0}]共下载{1}个换货单", Utils.DateTimeNowString(), intCount));

                // The counter is reset so the resend count logged below does not include
                // exchanges.
                intCount = 0;
                // Resends are saved only when the shop's auto-download option converts to true.
                // Otherwise they are fetched but dropped, and no resend line is logged.
                if (ConvertService.ConvertToBool(new KS2_Options().GetOptions(_ksCustomerEx.KSCustomer_ID, (EOptionsKey.是否允许系统自动下载补寄单))))
                {
                    if (dtOnlineResendInfo != null && dtOnlineResendInfo.Rows.Count > 0)
                    {
                        //中台补寄单用原始订单收货人信息覆盖订单、代发单上的收获人信息
                        dtOnlineResendInfo = _dalKS2_OnlineExchange.UpdateExchangeReceiverInfoByOriginalOrder(dtOnlineResendInfo);
                        _dalKS2_OnlineExchange.SaveOnlineResendInfo(dtOnlineResendInfo);
                        intCount = dtOnlineResendInfo.Rows.Count;
                    }
                    sbLog.AppendLine(string.Format("[{0}]共下载{1}个补寄单", Utils.DateTimeNowString(), intCount));
                }

                #endregion

                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;

                sbLog.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sbLog.AppendLine(ex.Message);
                sbLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                // This runs on success and failure alike, so every call writes one log block
                // ending in two blank lines.
                sbLog.AppendLine();
                sbLog.AppendLine();
                Log.SaveLog(sbLog.ToString());
            }

            return apiResult;
        }

        private DataSet GetOnlineExchange(DateTime timeFrom, DateTime timeTo)
        {
            DataSet ds = new DataSet();

            // Clone copies only the schema, so both tables start empty with identical columns.
            DataTable dtExchange = _dalKS2_OnlineExchange.GetOnlineExchangeEmpty().Clone();
            dtExchange.TableName = "OnlineExchange";
            ds.Tables.Add(dtExchange);

            DataTable dtResendInfo = dtExchange.Clone();
            dtResendInfo.TableName = "OnlineResendInfo";
            ds.Tables.Add(dtResendInfo);

            // This first request (page 1, size 10) is made only to read totalCount.
            RefundResponse response = _apiClient.GetRefundGoods(timeFrom, timeTo, "", "", 1, 10, new List<DynamicData>());

            int totalCount = response.totalCount;
            int totalPages = 1;
            int pageSize = 100;

            // Ceiling division: a totalCount of 250 with pageSize 100 gives 2 remainder 50, so 3
            // pages. A totalCount of 200 gives exactly 2 pages, and 0 gives 0, so the loop below
            // never runs.
            totalPages = (totalCount % pageSize == 0) ? (totalCount / pageSize) : ((totalCount / pageSize) + 1);

            while (totalPages > 0)
            {
                // Pages are requested from the last one down to page 1, each with pageSize 100.
                response = _apiClient.GetRefundGoods(timeFrom, timeTo, "", "", totalPages, pageSize, new List<DynamicData>());

                foreach (ReturnDataContent item in response.returnData.Where(x => (x.refundType == "3")))
                {
                    FillOnlineDataTable(dtExchange, item);
                }

                foreach (ReturnDataContent item in response.returnData.Where(x => (x.refundType == "4")))
                {
                    FillOnlineDataTable(dtResendInfo, item);
                }

                totalPages--;
            }

            return ds;
        }

        /// <summary>
        /// Creates one row per API item. The platform block must follow the generic assignments
        /// because it overwrites DisputeID, Num and Price.
        /// </summary>
        private void FillOnlineDataTable(DataTable dtOnline, ReturnDataContent item)
        {
            DataRow newRow = dtOnline.NewRow();

            newRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
            newRow["AlipayNo"] = item.orderId;
            newRow["DisputeID"] = item.refundId;
            newRow["RefundID"] = item.refundId;

            newRow["BizOrderID"] = item.subOrderId;//子订单号
            newRow["Status"] = item.refundStatus;
            newRow["BuyerLogisticNo"] = item.trackingNo;
            newRow["BuyerLogisticName"] = item.logisticsName;
            newRow["Reason"] = item.refundReason;
            newRow["Num"] = item.refundQuantity;
            if (item.refundPrice.HasValue)
            {
                newRow["Price"] = item.refundPrice;
            }

            // On this platform DisputeID becomes exchangeNo and Num becomes the exchange quantity.
            // Price is cleared to DBNull even if it was set above.
            if (_ksCustomerEx.PlatformID == (int)(KSPlatform.苏州唯品))
            {
                newRow["DisputeID"] = item.exchangeNo;
                newRow["StoreID"] = item.shopNo;
                newRow["Num"] = item.exchangeQuantity;
                newRow["Price"] = DBNull.Value;
            }

            newRow["GoodStatus"] = "2";

            newRow["Created"] = item.refundTime;
            newRow["Modified"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            newRow["BoughtBarcode"] = item.sku;//退货子订单sku，商品sku
            newRow["ExchangeBarcode"] = item.exchangeSku;//换取商品sku
            //以下为换货单商品基本信息
            newRow["Title"] = item.exchangeGoodsName;
            newRow["SkuPropertiesName"] = item.exchangeSkuPropertiesName;

            // Receiver fields are filled last and only when the item carries them; otherwise they
            // keep the row defaults.
            GetOnlineNewReceiveInfo(item, newRow);

            dtOnline.Rows.Add(newRow);
        }

        /// <summary>
        /// 得到售后换货单中的收货人信息
        /// </summary>
        /// <param name="item"></param>
        /// <param name="newRow"></param>
        private void GetOnlineNewReceiveInfo(ReturnDataContent item, DataRow newRow)
        {
            //收货人手机
            if (!string.IsNullOrWhiteSpace(item.newReceiverMobile) || !string.IsNullOrWhiteSpace(item.newReceiverMobileEncrypt))
            {
                // The phone value has the format plain^^^encrypted^^^index. For example, plain "A"
                // with no ciphertext gives "A^^^^^^". With ciphertext on a listed platform, it
                // gives "A^^^" + ciphertext + "^^^" + the GetIndexData result. On any other
                // platform it becomes an empty string.
                string newReceiverMobile = item.newReceiverMobile;
                if (!string.IsNullOrWhiteSpace(item.newReceiverMobileEncrypt))
                {
                    if (canGetIndexDataPlatform.Contains(_ksCustomerEx.PlatformID))
                    {
                        newReceiverMobile += "^^^" + item.newReceiverMobileEncrypt + "^^^" + XiaoDianSafeController.GetIndexData(item.newReceiverMobileEncrypt);
                    }
                    else
                    {
                        newReceiverMobile = "";
                    }
                }
                else
                {
                    newReceiverMobile += "^^^^^^";
                }
                newRow["BuyerPhone"] = newReceiverMobile;
            }

            //收货人姓名
            if (!string.IsNullOrWhiteSpace(item.newReceiverName) || !string.IsNullOrWhiteSpace(item.newReceiverNameEncrypt))
            {
                // The name uses the same three-part format and rules as the phone above.
                string newReceiverName = item.newReceiverName;
                if (!string.IsNullOrWhiteSpace(item.newReceiverNameEncrypt))
                {
                    if (canGetIndexDataPlatform.Contains(_ksCustomerEx.PlatformID))
                    {
                        newReceiverName += "^^^" + item.newReceiverNameEncrypt + "^^^" + XiaoDianSafeController.GetIndexData(item.newReceiverNameEncrypt);
                    }
                    else
                    {
                        newReceiverName = "";
                    }
                }
                else
                {
                    newReceiverName += "^^^^^^";
                }
                newRow["BuyerName"] = newReceiverName;
            }

            //收货人地址
            if ((!string.IsNullOrWhiteSpace(item.newReceiverProvince) || !string.IsNullOrWhiteSpace(item.newReceiverCity))
                && (!string.IsNullOrWhiteSpace(item.newReceiverAddress) || !string.IsNullOrWhiteSpace(item.newReceiverAddressEncrypt)))
            {
                // The address joins province, city, district, street and address with "^^^", with
                // null parts becoming empty. It then gets the same two trailing parts, or
                // blanking, as the phone and name, giving seven parts. It is set only when
                // province or city is present and address or its ciphertext is present.
                string buyerAddress = item.newReceiverProvince + "^^^" + item.newReceiverCity + "^^^" +
                item.newReceiverDistrict + "^^^" + item.newReceiverStreet + "^^^" + item.newReceiverAddress;
                if (!string.IsNullOrWhiteSpace(item.newReceiverAddressEncrypt))
                {
                    if (canGetIndexDataPlatform.Contains(_ksCustomerEx.PlatformID))
                    {
                        buyerAddress += "^^^" + item.newReceiverAddressEncrypt + "^^^" + XiaoDianSafeController.GetIndexData(item.newReceiverAddressEncrypt);
                    }
                    else
                    {
                        buyerAddress = "";
                    }
                }
                else
                {
                    buyerAddress += "^^^^^^";
                }
                newRow["BuyerAddress"] = buyerAddress;
            }
        }

        /// <summary>
        /// Looks up a barcode by WebBarcodeNum, first in the _dtBarcode cache and then through the
        /// DAL. Rows found in the database are added to the cache, so repeated lookups are served
        /// from memory. Returns null when neither source has the barcode.
        /// </summary>
        private string GetBarcodeByWebBarcodeNum(string webBarcodeNum)
        {
            string barcode = null;

            if (_dtBarcode != null)
            {
                // Single quotes are doubled for the DataTable filter syntax, and null becomes an
                // empty string.
                DataRow[] drs = _dtBarcode.Select(string.Format("WebBarcodeNum='{0}'", (webBarcodeNum ?? "").Replace("'", "''")));
                barcode = (drs.Length == 0) ? null : drs[0]["Barcode"].ToString();
            }

            // A cached row whose Barcode is empty also falls through to the database.
            if (string.IsNullOrEmpty(barcode))
            {
                DataRow dr = _dalKS2_OnlineGoods.GetBarcodeByWebBarcodeNum(_ksCustomerEx.KSCustomer_ID, webBarcodeNum);
                if (dr != null)
                {
                    barcode = dr["Barcode"].ToString();

                    if (_dtBarcode == null)
                    {
                        // The cache takes the schema of the first returned row's table; Copy
                        // followed by Clear keeps the columns without that table's rows.
                        _dtBarcode = dr.Table.Copy();
                        _dtBarcode.Rows.Clear();
                    }
                    // Values are added by position, so they line up only with rows from tables of
                    // the same column layout.
                    _dtBarcode.Rows.Add(dr.ItemArray);
                }
            }

            return barcode;
        }
    }
}
