/*
 * Downloads a shop's PinDuoDuo exchange after-sales records over a time range and saves them.
 * Download splits the range into 30-minute windows and calls GetOnlineExchange for each one. That
 * method pages through the refund list, fetches each refund's detail and maps it into a row of the
 * table returned by GetOnlineExchangeEmpty. Each window's rows are saved as soon as that window is
 * fetched, and a retail-order merge runs once afterwards if any rows were saved.
 * GetBarcodeByWebBarcodeNum turns platform SKU ids into local barcodes and keeps the rows it finds
 * in _dtBarcode for the life of the instance.
 */
using System;
using System.Data;
using System.Text;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Kingshop.Safe.Controller;

namespace Kingshop.Api.PinDuoDuo
{
    /// <summary>
    /// Each instance is tied to the one shop passed to the constructor, and its barcode cache
    /// carries over between Download calls.
    /// </summary>
    public class Exchange : IExchange
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Barcode rows found by GetBarcodeByWebBarcodeNum. It stays null until the first
        /// successful database lookup and is then reused by every later lookup on this instance.
        /// </summary>
        private DataTable _dtBarcode;
        readonly KS2_OnlineExchange _dalKS2_OnlineExchange = new KS2_OnlineExchange();
        readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        public Exchange(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            // The client is built from the same customer record, so every API call is made for
            // this shop.
            _apiClient = new ApiClient(ksCustomerEx);
        }

        /// <summary>
        /// Returns Code 1 on success. On any exception it returns Code -1 with the message. Windows
        /// fetched before the failure have already been passed to SaveOnlineExchange.
        /// </summary>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            var result = new ApiResult();
            var sb = new StringBuilder();
            // Log text is collected in sb and written once in the finally block, so both success
            // and failure produce a single log entry.
            sb.AppendLine(string.Format("[{0}]开始下载店铺[{1}]拼多多平台换货单，参数：timeFrom={2}，timeTo={3}", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                // Counts rows saved across all windows. It decides whether the merge runs and is
                // reported in the log.
                int count = 0;
                //按半小时时间段下载
                while ((timeTo - timeFrom).TotalMinutes > 29)
                {
                    // Full 30-minute windows are taken while more than 29 minutes remain. Example:
                    // 10:00 to 11:10 gives 10:00–10:30 and 10:30–11:00, and the remaining
                    // 11:00–11:10 is handled after the loop.
                    var endTime = timeFrom.AddMinutes(30);
                    var dt = GetOnlineExchange(timeFrom, endTime);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        _dalKS2_OnlineExchange.SaveOnlineExchange(dt);
                        count = count + dt.Rows.Count;
                    }
                    // The next window starts exactly where this one ended, so windows share their
                    // boundaries.
                    timeFrom = endTime;
                }
                // Fetches the remainder shorter than 30 minutes. It is skipped when nothing is
                // left.
                if (timeTo > timeFrom)
                {
                    var dt = GetOnlineExchange(timeFrom, timeTo);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        _dalKS2_OnlineExchange.SaveOnlineExchange(dt);
                        count = count + dt.Rows.Count;
                    }
                }
               
                    // The merge runs only when at least one row was saved across all windows.
                    if (count > 0)
                    {
                        //自动合并
                        var dalRetailOrderProcess = new KS2_RetailOrderProcess();
                        dalRetailOrderProcess.AutoMergeRetailOrders(_ksCustomerEx.KSCustomer_ID, true);
                    }
              
                sb.AppendLine(string.Format("[{0}]共下载{1}个换货单", Utils.DateTimeNowString(), count));
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                sb.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Two blank lines separate this run's entry from the next one in the log.
                sb.AppendLine();
                sb.AppendLine();
                Log.SaveLog(sb.ToString());
            }
            return result;
        }

        /// <summary>
        /// The first request asks for page 1 with size 1 only to read total_count. The real pages
        /// are then requested in pages of 30, from the last page down to page 1. Any error node or
        /// missing field throws, which ends the whole download.
        /// </summary>
        private DataTable GetOnlineExchange(DateTime timeFrom, DateTime timeTo)
        {
            // An empty table with the save schema; rows from every page of this window are added
            // to it.
            var dtExchange = _dalKS2_OnlineExchange.GetOnlineExchangeEmpty();
            var json = _apiClient.GetRefundList(1, 4, ConvertService.ConvertTimeStamp(timeFrom), ConvertService.ConvertTimeStamp(timeTo), 1, 1);
            var jInfo = JsonConvert.DeserializeObject(json) as JObject;
            // A response without the success node is reported from error_response when present,
            // otherwise with a generic message.
            if (jInfo["refund_increment_get_response"] == null)
            {
                if (jInfo["error_response"] == null)
                {
                    throw new Exception("既不包含结点order_list_get_response，也不包含结点error_response");
                }
                throw new Exception(ConvertService.ConvertToString(jInfo["error_response"]["error_code"]) + ":" + ConvertService.ConvertToString(jInfo["error_response"]["error_msg"]));
            }
            // A success node can still carry a non-zero error_code; that case throws with the
            // code, message and sub-codes joined.
            if (ConvertService.ConvertToInt(jInfo["refund_increment_get_response"]["error_code"]) != 0)
            {
                throw new Exception("error_code:" + ConvertService.ConvertToString(jInfo["refund_increment_get_response"]["error_code"]) + ";error_msg:" + ConvertService.ConvertToString(jInfo["refund_increment_get_response"]["error_msg"]) + ";sub_code:" + ConvertService.ConvertToString(jInfo["refund_increment_get_response"]["sub_code"]) + ";sub_msg:" + ConvertService.ConvertToString(jInfo["refund_increment_get_response"]["sub_msg"]) + ";");
            }
            if (jInfo["refund_increment_get_response"]["total_count"] == null)
            {
                throw new Exception("不包含结点“refund_increment_get_response.total_count”");
            }

            var totalRow = ConvertService.ConvertToInt(jInfo["refund_increment_get_response"]["total_count"]);
            // Example: total_count 65 gives 65 % 30 = 5, so pageIndex = 3 and pages 3, 2, 1 are
            // fetched. A total of 0 gives 0, so the loop is skipped and the empty table is
            // returned.
            int pageIndex = 1;
            int pageSize = 30;
            //分页
            pageIndex = totalRow % pageSize == 0 ? (totalRow / pageSize) : (totalRow / pageSize) + 1;

            // Each page repeats the same response checks as the count request before its list is
            // read.
            while (pageIndex > 0)
            {
                json = _apiClient.GetRefundList(1, 4, ConvertService.ConvertTimeStamp(timeFrom), ConvertService.ConvertTimeStamp(timeTo), pageIndex, pageSize);
                jInfo = JsonConvert.DeserializeObject(json) as JObject;
                if (jInfo["refund_increment_get_response"] == null)
                {
                    if (jInfo["error_response"] == null)
                    {
                        throw new Exception("下载换货单异常：既不包含结点order_list_get_response，也不包含结点error_response");
                    }
                    throw new Exception(ConvertService.ConvertToString(jInfo["error_response"]["error_code"]) + ":" + ConvertService.ConvertToString(jInfo["error_response"]["error_msg"]));
                }

                if (ConvertService.ConvertToInt(jInfo["refund_increment_get_response"]["error_code"]) != 0)
                {
                    throw new Exception("error_code:" + ConvertService.ConvertToString(jInfo["refund_increment_get_response"]["error_code"]) + ";error_msg:" + ConvertService.ConvertToString(jInfo["refund_increment_get_response"]["error_msg"]) + ";sub_code:" + ConvertService.ConvertToString(jInfo["refund_increment_get_response"]["sub_code"]) + ";sub_msg:" + ConvertService.ConvertToString(jInfo["refund_increment_get_response"]["sub_msg"]) + ";");
                }
                if (jInfo["refund_increment_get_response"]["total_count"] == null)
                {
                    throw new Exception("下载换货单异常：不包含结点“refund_increment_get_response.total_count”");
                }

                // A missing refund_list is logged with the raw response before throwing.
                JToken tidList = jInfo["refund_increment_get_response"]["refund_list"];

                if (tidList == null)
                {
                    Log.SaveLog(json);
                    throw new Exception("下载换货单异常");
                }

                foreach (var item in tidList)
                {
                    // The list entry supplies id and order_sn for a detail request. Each detail
                    // response is logged with the window bounds.
                    json = _apiClient.GetRefundInfo(ConvertService.ConvertToInt64(item["id"]), ConvertService.ConvertToString(item["order_sn"]));
                    Log.SaveLog(string.Format("拼多多换货单报文,时间从{0}到{1}:{2}", timeFrom, timeTo, json));
                    jInfo = JsonConvert.DeserializeObject(json) as JObject;
                    if (jInfo["error_response"] != null)
                    {
                        throw new Exception(ConvertService.ConvertToString(jInfo["error_response"]["error_code"]) + ":" + ConvertService.ConvertToString(jInfo["error_response"]["error_msg"]));
                    }
                    if (jInfo == null)
                    {
                        Log.SaveLog(json);
                        throw new Exception("下载换货单详细异常");
                    }
                    // The detail response carries its own error_code at the top level, unlike the
                    // list response.
                    if (ConvertService.ConvertToInt(jInfo["error_code"]) != 0)
                    {
                        throw new Exception("error_code:" + ConvertService.ConvertToString(jInfo["error_code"]) + ";error_msg:" + ConvertService.ConvertToString(jInfo["error_msg"]) + ";sub_code:" + ConvertService.ConvertToString(jInfo["sub_code"]) + ";sub_msg:" + ConvertService.ConvertToString(jInfo["sub_msg"]) + ";");
                    }
                    var newRow = dtExchange.NewRow();
                    newRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    newRow["DisputeID"] = ConvertService.ConvertToString(jInfo["id"]);
                    // Joins the trimmed order_sn and sku_id, so one order with two SKUs gives two
                    // distinct keys. Example: "A1" and "77" give "A1A77".
                    newRow["BizOrderID"] = ConvertService.ConvertToString(jInfo["order_sn"]).Trim() + ConvertService.ConvertToString(jInfo["sku_id"]).Trim();
                    newRow["AlipayNo"] = ConvertService.ConvertToString(jInfo["order_sn"]);
                    newRow["Status"] = ConvertService.ConvertToString(jInfo["after_sales_status"]);
                    newRow["SellerLogisticNo"] = ConvertService.ConvertToString(jInfo["exchange_shipping_detail"]["merchant_exchange_trunk_number"]);
                    newRow["SellerLogisticName"] = ConvertService.ConvertToString(jInfo["exchange_shipping_detail"]["merchant_exchange_ship_id"]);
                    newRow["Reason"] = ConvertService.ConvertToString(jInfo["after_sales_reason"]);
                    newRow["BoughtSku"] = ConvertService.ConvertToString(jInfo["sku_id"]);
                    newRow["Num"] = ConvertService.ConvertToString(jInfo["goods_number"]);
                    // Price is set only when goods_price is non-blank; otherwise the column keeps
                    // its default.
                    if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(jInfo["goods_price"])))
                    {
                        newRow["Price"] = ConvertService.ConvertToDecimal(jInfo["goods_price"]);
                    }
                    newRow["ExchangeSku"] = ConvertService.ConvertToString(jInfo["exchange_shipping_detail"]["sku_id_exchange"]);
                    newRow["BuyerLogisticNo"] = ConvertService.ConvertToString(jInfo["exchange_shipping_detail"]["customer_send_back_trunk_number"]);
                    newRow["BuyerLogisticName"] = ConvertService.ConvertToString(jInfo["exchange_shipping_detail"]["customer_send_back_ship_id"]);
                    string buyerPhone = ConvertService.ConvertToString(jInfo["exchange_shipping_detail"]["merchant_exchange_detail_phone"]);
                    // When isEncryptData is true, the phone is stored as "^^^" + value + "^^^" +
                    // GetIndexData(value, 2). Otherwise it is stored as is. The name below uses
                    // index 1 in the same way.
                    if (PDDSafeController.isEncryptData(buyerPhone))
                    {
                        buyerPhone = "^^^" + buyerPhone + "^^^" + PDDSafeController.GetIndexData(buyerPhone, 2);
                    }
                    newRow["BuyerPhone"] = buyerPhone;
                    string buyerName = ConvertService.ConvertToString(jInfo["exchange_shipping_detail"]["merchant_exchange_detail_receiver"]);
                    if (PDDSafeController.isEncryptData(buyerName))
                    {
                        buyerName = "^^^" + buyerName + "^^^" + PDDSafeController.GetIndexData(buyerName, 1);
                    }
                    newRow["BuyerName"] = buyerName;
                 
                    // Starts as "P^^^C^^^T^^^". A plain detail then gives "P^^^C^^^T^^^^^^addr".
                    // An encrypted one gives "P^^^C^^^T^^^^^^^^^addr^^^" + GetIndexData(addr, 1),
                    // which adds one more separator.
                    var BuyerAddress = ConvertService.ConvertToString(jInfo["exchange_shipping_detail"]["exchange_receiver_province"]) + "^^^" + ConvertService.ConvertToString(jInfo["exchange_shipping_detail"]["exchange_receiver_city"]) + "^^^" + ConvertService.ConvertToString(jInfo["exchange_shipping_detail"]["exchange_receiver_town"]) + "^^^";
                    var receiver_address = ConvertService.ConvertToString(jInfo["exchange_shipping_detail"]["merchant_exchange_detail_address"]);
                    if (PDDSafeController.isEncryptData(receiver_address))
                    {
                        BuyerAddress = BuyerAddress + "^^^";
                        BuyerAddress += "^^^" + receiver_address;
                        BuyerAddress += "^^^" + PDDSafeController.GetIndexData(receiver_address, 1);
                    }
                    else
                    {
                        BuyerAddress = BuyerAddress + "^^^" + receiver_address;
                    }
                    newRow["BuyerAddress"] = BuyerAddress;
                    newRow["GoodStatus"] = ConvertService.ConvertToString(jInfo["shipping_status"]);
                    // TimeOut is set only when expire_time is non-blank. Created and Modified are
                    // always converted.
                    if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(jInfo["expire_time"])))
                    {
                        newRow["TimeOut"] = ConvertService.ConvertLongDateTime(ConvertService.ConvertToString(jInfo["expire_time"]));
                    }
                    newRow["Created"] = ConvertService.ConvertLongDateTime(ConvertService.ConvertToString(jInfo["created_time"]));
                    newRow["Modified"] = ConvertService.ConvertLongDateTime(ConvertService.ConvertToString(jInfo["updated_time"]));

                    //换货商品编码
                    newRow["BoughtBarcode"] = GetBarcodeByWebBarcodeNum(ConvertService.ConvertToString(jInfo["sku_id"]));
                    // Both the bought SKU and the exchange SKU go through the cached lookup, so a
                    // SKU seen earlier in the run doesn't query the database again.
                    newRow["ExchangeBarcode"] = GetBarcodeByWebBarcodeNum(ConvertService.ConvertToString(jInfo["exchange_shipping_detail"]["sku_id_exchange"]));
                    dtExchange.Rows.Add(newRow);
                }

                // Counting down ends the loop after page 1.
                pageIndex--;
            }
            return dtExchange;
        }

        /// <summary>
        /// Checks the cache first, then the database. It returns null when neither has the SKU, and
        /// such misses are not cached, so they are queried again each time.
        /// </summary>
        private string GetBarcodeByWebBarcodeNum(string webBarcodeNum)
        {
            string barcode = null;
            //先本地是否有这个商品，如果有就不查询了
            if (_dtBarcode != null)
            {
                // Single quotes are doubled for the DataTable.Select filter, and a null SKU
                // becomes an empty string. Only the first matching row is used.
                var rows = _dtBarcode.Select(string.Format("WebBarcodeNum='{0}'", (webBarcodeNum ?? string.Empty).Replace("'", "''")));
                barcode = rows.Length > 0 ? rows[0]["Barcode"].ToString() : null;
            }
            if (string.IsNullOrEmpty(barcode))
            {
                var dr = _dalKS2_OnlineGoods.GetBarcodeByWebBarcodeNum(_ksCustomerEx.KSCustomer_ID, webBarcodeNum);
                if (dr != null)
                {
                    barcode = dr["Barcode"].ToString();
                    if (_dtBarcode == null)
                    {
                        // On the first database hit, the row's table is copied and cleared to get
                        // its schema. This lets later rows be added through ItemArray in the same
                        // column order.
                        _dtBarcode = dr.Table.Copy();
                        _dtBarcode.Rows.Clear();
                    }
                    _dtBarcode.Rows.Add(dr.ItemArray);
                }
            }
            return barcode;
        }
    }
}
