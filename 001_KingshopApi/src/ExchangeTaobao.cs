/*
 * Downloads Tmall exchange disputes for one shop over a time window, turns each one into a row of
 * the local online-exchange table, saves the batch and then triggers automatic retail-order
 * merging. Download wraps this in logging and turns any exception into result code -1.
 * GetOnlineExchange first requests a single record to learn the total, then pages through 30
 * records at a time. Each dispute also needs a detail call for its attributes, plus barcode
 * lookups that are cached in _dtBarcode across calls on the same instance.
 */
using System;
using System.Data;
using Kingshop.Api.Taobao;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using System.Text;
using CommonExtend;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Core;
using Top.Api;
using Top.Api.Parser;
using Top.Api.Response;
using ConvertService = CommonExtend.ConvertService;

namespace Kingshop.Api
{
    /// <summary>
    /// 淘宝 - 换货
    /// </summary>
    public class ExchangeTaobao:IExchange
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Field list for the paged query; buyer_open_uid is what fills BuyerOpenId.
        /// </summary>
        private const string _FIELDS = "dispute_id, bizorder_id, num, buyer_nick, status, created, modified, reason, title, buyer_logistic_no, seller_logistic_no, bought_sku, exchange_sku, buyer_address, address, buyer_phone, buyer_logistic_name, seller_logistic_name, alipay_no, buyer_name, seller_nick, attributes,buyer_open_uid";            //字段，方便获取数据
        private readonly KS2_OnlineExchange _dalKS2_OnlineExchange = new KS2_OnlineExchange();
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();
        /// <summary>
        /// Created lazily with the schema of the first barcode row found, then grows across
        /// downloads on this instance and is never cleared.
        /// </summary>
        private DataTable _dtBarcode;

        public ExchangeTaobao(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            var result = new ApiResult();
            var log = new StringBuilder();
            log.AppendLine(string.Format("[{0}]开始下载店铺[{1}]淘宝平台换货单，参数：timeFrom={2}，timeTo={3}", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                var dtExchange = GetOnlineExchange(timeFrom, timeTo);           //获取单据
                var num1 = 0;
                if (dtExchange != null && dtExchange.Rows.Count > 0)
                {
                    // Saving and the merge only run when at least one row was built.
                    _dalKS2_OnlineExchange.SaveOnlineExchange(dtExchange);

                    //淘宝平台 - 自动合并零售业务
                    new KS2_RetailOrderProcess().AutoMergeRetailOrders(_ksCustomerEx.KSCustomer_ID, true);

                    num1 = dtExchange.Rows.Count;
                }
                log.AppendLine(string.Format("[{0}]共下载{1}个换货单", Utils.DateTimeNowString(), num1));
                // Code 1 is also returned when no exchanges were found.
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                log.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                log.AppendLine(ex.Message);
                log.AppendLine(ex.StackTrace);
            }
            finally
            {
                log.AppendLine();
                log.AppendLine();
                Log.SaveLog(log.ToString());
            }
            return result;
        }

        /// <summary>
        /// 获取平台换货单
        /// </summary>
        /// <param name="timeFrom">开始时间</param>
        /// <param name="timeTo">结束时间</param>
        /// <returns></returns>
        private DataTable GetOnlineExchange(DateTime timeFrom, DateTime timeTo)
        {
            var dt = _dalKS2_OnlineExchange.GetOnlineExchangeEmpty();

            // Probe call with page size 1 that asks only for dispute_id; it is used just to read
            // TotalResults.
            var result = _apiClient.ExchangeReceiveGet(timeFrom, timeTo, 1, 1, null, null, null, null, null, null,
                null, null, "dispute_id", _ksCustomerEx.SessionKey);
            if (!string.IsNullOrEmpty(result.Message))
            {
                Log.SaveLog(result.Message);
                throw new Exception("下载换货单异常：" + result.Message);
            }

            var response = new TopXmlParser<TmallExchangeReceiveGetResponse>().Parse(result.Result);
            if (!string.IsNullOrEmpty(response.ErrorMsg) || !string.IsNullOrEmpty(response.Exception))
            {
                Log.SaveLog(result.Result);
                throw new Exception("下载换货单异常");
            }
            // total only decides whether paging starts: with 0 an empty table is returned, and
            // otherwise the loop ends on HasNext, not on a count.
            var total = ConvertService.ConvertToInt(response.TotalResults);
            var pageNo = 1;
            const int pageSize = 30;

            while (total > 0)
            {
                // Up to three attempts; a timeout error sleeps 100 ms and retries, and any other
                // error throws at once. If all three attempts time out, result.Message is still
                // set and the check after the loop throws.
                for (var i = 0; i < 3; i++)
                {
                    result = _apiClient.ExchangeReceiveGet(timeFrom, timeTo, pageSize, pageNo, null, null, null, null, null, null,
                        null, null, _FIELDS, _ksCustomerEx.SessionKey);
                    //如果没有返回错误信息，则跳出尝试循环
                    if (string.IsNullOrEmpty(result.Message))
                    {
                        break;
                    }

                    // The error text is parsed as a TOP XML response to read its sub-error code
                    // and message.
                    var errorResponse = new TopXmlParser<TmallExchangeReceiveGetResponse>().Parse(result.Message);
                    //如果是服务超时异常则重试
                    if (errorResponse.SubErrCode == "isp.top-remote-connection-timeout" || errorResponse.SubErrMsg.Contains("超时"))
                    {
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }

                    throw new Exception("下载换货单异常：" + result.Message);
                }

                if (!string.IsNullOrEmpty(result.Message))
                {
                    Log.SaveLog(result.Message);
                    throw new Exception("下载换货单异常：" + result.Message);
                }

                response = new TopXmlParser<TmallExchangeReceiveGetResponse>().Parse(result.Result);
                if (response.Results == null)
                {
                    Log.SaveLog(result.Result);
                    throw new Exception("下载换货单异常");
                }

                foreach (var exchange in response.Results)
                {
                    var row = dt.NewRow();
                    row["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                    row["DisputeID"] = exchange.DisputeId;
                    row["BizOrderID"] = exchange.BizOrderId;
                    row["Status"] = exchange.Status;
                    row["SellerLogisticNo"] = exchange.SellerLogisticNo;
                    row["SellerLogisticName"] = exchange.SellerLogisticName;
                    row["SellerNick"] = exchange.SellerNick;
                    row["Address"] = exchange.Address;
                    row["AlipayNo"] = exchange.AlipayNo;
                    row["Title"] = exchange.Title;
                    row["Reason"] = exchange.Reason;
                    row["BoughtSku"] = exchange.BoughtSku;
                    row["Num"] = exchange.Num;
                    // Price and TimeOut are written only when present, so otherwise the column
                    // keeps its default value.
                    if (exchange.Price != null)
                    {
                        row["Price"] = exchange.Price;
                    }
                    row["ExchangeSku"] = exchange.ExchangeSku;
                    row["BuyerLogisticNo"] = exchange.BuyerLogisticNo;
                    row["BuyerLogisticName"] = exchange.BuyerLogisticName;
                    row["BuyerNick"] = exchange.BuyerNick;
                    row["BuyerPhone"] = exchange.BuyerPhone;
                    row["BuyerName"] = exchange.BuyerName;
                    row["BuyerAddress"] = exchange.BuyerAddress;
                    if (!string.IsNullOrWhiteSpace(exchange.BuyerAddress))
                    {
                        var split1 = string.Empty;
                        var split2 = string.Empty;
                        var split3 = string.Empty;
                        var split4 = string.Empty;
                        var split5 = string.Empty;
                        // Address parts are separated by "^^^". Example: "A^^^B^^^^^^D" splits
                        // into A, B, empty, D: split1=A, split2=B, split3 empty, split4 stays
                        // empty because there are fewer than five parts, and split5=D.
                        var splits = exchange.BuyerAddress.Split(new[] { "^^^" }, StringSplitOptions.None);
                        if (splits.Length >= 1)
                        {
                            split1 = splits[0];
                        }
                        if (splits.Length >= 2)
                        {
                            split2 = splits[1];
                        }
                        if (splits.Length >= 3)
                        {
                            split3 = splits[2];
                        }
                        if (splits.Length >= 5)
                        {
                            split4 = splits[3];
                        }
                        // split5 is always the last part, even when it is also split1 (a
                        // single-part address fills both).
                        split5 = splits[splits.Length - 1];
                        //当获取到的的省或地区数据缺失时，进行替换
                        if (string.IsNullOrWhiteSpace(split2) || string.IsNullOrWhiteSpace(split3))
                        {
                            split3 = string.IsNullOrWhiteSpace(split3) ? split2 : split3;
                            split2 = string.IsNullOrWhiteSpace(split2) ? split3 : split2;
                        }
                        row["BuyerAddress"] = split1 + "^^^" + split2 + "^^^" + split3 + "^^^" + split4 + "^^^" + split5;
                    }
                    row["GoodStatus"] = exchange.GoodStatus;
                    if (exchange.TimeOut != null)
                    {
                        row["TimeOut"] = exchange.TimeOut;
                    }
                    row["Created"] = exchange.Created;
                    row["Modified"] = exchange.Modified;
                    // Either barcode may be null when the SKU has no mapping in the shop's online
                    // goods.
                    row["BoughtBarcode"] = GetBarcodeByWebBarcodeNum(exchange.BoughtSku);
                    row["ExchangeBarcode"] = GetBarcodeByWebBarcodeNum(exchange.ExchangeSku);
                    row["OAID"] = exchange.Oaid;
                    // One extra detail request per dispute; NewExchangeRepair is set only when the
                    // attributes JSON holds a newExchangeRepair key.
                    var info = GetOnlineExchangeInfo(ConvertService.ConvertToInt64(exchange.DisputeId));
                    if (!string.IsNullOrWhiteSpace(info.Result.Exchange.Attributes))
                    {
                        var obj2 = JsonConvert.DeserializeObject(info.Result.Exchange.Attributes) as JObject;
                        if (obj2["newExchangeRepair"] != null)
                        {
                            row["NewExchangeRepair"] = ConvertService.ConvertToBool(obj2["newExchangeRepair"]);
                        }
                    }
                    row["BuyerOpenId"] = exchange.BuyerOpenUid;
                    dt.Rows.Add(row);
                }

                // The page number only advances while the platform reports more pages.
                if (!response.HasNext)
                {
                    break;
                }
                pageNo += 1;
            }
            return dt;
        }

        /// <summary>
        /// Looks in the in-memory table first, then asks the database, and caches only rows that
        /// were found, so a SKU with no mapping hits the database every time.
        /// </summary>
        private string GetBarcodeByWebBarcodeNum(string webBarcodeNum)
        {
            string barcode = null;
            if (_dtBarcode != null)
            {
                // Single quotes are doubled for the DataTable.Select filter, so "a'b" becomes
                // WebBarcodeNum='a''b'; a null SKU is searched as an empty string.
                var drs = _dtBarcode.Select(string.Format("WebBarcodeNum='{0}'", (webBarcodeNum ?? string.Empty).Replace("'", "''")));
                barcode = drs.Length > 0 ? drs[0]["Barcode"].ToString() : null;
            }
            if (string.IsNullOrEmpty(barcode))
            {
                var dr = _dalKS2_OnlineGoods.GetBarcodeByWebBarcodeNum(_ksCustomerEx.KSCustomer_ID, webBarcodeNum);
                if (dr != null)
                {
                    barcode = dr["Barcode"].ToString();
                    if (_dtBarcode == null)
                    {
                        // Copy followed by Clear keeps only the schema, so ItemArray from later
                        // rows of the same query fits the columns.
                        _dtBarcode = dr.Table.Copy();
                        _dtBarcode.Rows.Clear();
                    }
                    _dtBarcode.Rows.Add(dr.ItemArray);
                }
            }
            return barcode;
        }

        /// <summary>
        /// 获取线上换货单详细信息
        /// </summary>
        /// <param name="disputeId">线上：换货单号</param>
        /// <returns></returns>
        private TmallExchangeGetResponse GetOnlineExchangeInfo(long disputeId)
        {
            // Uses the same three-attempt timeout retry as the paged query, with an empty field
            // list.
            var result = new ResultString();
            for (var i = 0; i < 3; i++)
            {
                result = _apiClient.ExchangeInfoGet(disputeId, "", _ksCustomerEx.SessionKey);
                //如果没有返回错误信息，则跳出尝试循环
                if (string.IsNullOrEmpty(result.Message))
                {
                    break;
                }

                var errorResponse = new TopXmlParser<TmallExchangeGetResponse>().Parse(result.Message);
                //如果是服务超时异常则重试
                if (errorResponse.SubErrCode == "isp.top-remote-connection-timeout" || errorResponse.SubErrMsg.Contains("超时"))
                {
                    System.Threading.Thread.Sleep(100);
                    continue;
                }

                throw new Exception("下载换货单信息异常：" + result.Message);
            }

            if (!string.IsNullOrEmpty(result.Message))
            {
                Log.SaveLog(result.Message);
                throw new Exception("下载换货单异常：" + result.Message);
            }
            // The caller reads Result.Exchange.Attributes from this parsed response.
            var response = new TopXmlParser<TmallExchangeGetResponse>().Parse(result.Result);
            return response;
        }
    }
}
