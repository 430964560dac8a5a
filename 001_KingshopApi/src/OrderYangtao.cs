using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommonExtend;
using Kingshop.Api.Yangtao;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api
{
    /// <summary>
    /// 洋桃(洋葱)订单业务类
    /// </summary>
    public class OrderYangtao : Kingshop.IApi.IOrder
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly Yangtao.ApiClient _apiClient;
        private readonly OrderProcessYangtao _orderProcess;
        private readonly Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Dal.KS2_RetailOrderDownloadLog();
        private readonly Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Dal.KS2_RetailOrderStatusLog();

        public OrderYangtao(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new Yangtao.ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessYangtao(ksCustomerEx);
        }

        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            var guid = Utils.NewGuid();
            var rs = new ApiResult();
            Entity.KS2_RetailOrderDownloadLog logdataDownloadLog = new Entity.KS2_RetailOrderDownloadLog { GUID = guid, KSCustomer_ID = _ksCustomerEx.KSCustomer_ID, TimeFrom = timeFrom, TimeTo = timeTo, TimeStartDownload = DateTime.Now };
            var logmsg = new StringBuilder();
            logmsg.AppendLine(string.Format("[{0}]开始下载店铺[{1}]洋桃(洋葱)平台订单，参数：timeFrom={2}，timeTo={3}", Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                _dalKS2_RetailOrderDownloadLog.Insert(logdataDownloadLog);
                //刷新授权
                YangtaoEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx);
                logdataDownloadLog.OrderTotal = DownloadOnlineOrder(timeFrom, timeTo, guid);
                logmsg.AppendLine(string.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), logdataDownloadLog.OrderTotal.ToString()));
                rs.Code = 1;
                logdataDownloadLog.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                rs.Code = -1;
                rs.Msg = ex.Message;
                logdataDownloadLog.IsDownloadSucceed = false;
                logmsg.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                logmsg.AppendLine(ex.Message);
                logmsg.AppendLine(ex.StackTrace);
            }
            finally
            {
                logdataDownloadLog.TimeEndDownload = DateTime.Now;
                logdataDownloadLog.Msg = rs.Msg;
                logmsg.AppendLine();
                logmsg.AppendLine();
                Log.SaveLog(logmsg.ToString());
                _dalKS2_RetailOrderDownloadLog.Update(logdataDownloadLog);
            }
            return rs;
        }

        /// <summary>
        /// 下载待出库订单，洋桃不需要处理
        /// </summary>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            ApiResult rs = new ApiResult();
            rs.Code = 1;
            return rs;
        }

        // Pages from 1 until a page comes back short; each order's lines come from the detail call. Returns the number
        // of orders read.
        private int DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid)
        {
            List<KS2_RetailOrderInfo> listOrder = new List<KS2_RetailOrderInfo>();
            int total = 0;
            int pageSize = 50;
            for (int page = 1; ; page++)
            {
                JToken orders = GetList(_apiClient.GetOrderList(timeFrom, timeTo, page, pageSize));
                foreach (JToken item in orders)
                {
                    total++;
                    YangTaoOrderInfo order = MapAsOrder(item);
                    try
                    {
                        listOrder.Add(_orderProcess.TransToEntity(order));
                    }
                    catch (ExceptionHelper ex)
                    {
                        var orderStatus = new KS2_EOrderDownloadLog { EOrderID = order.platformCode, KSCustomer_ID = _ksCustomerEx.KSCustomer_ID, CreatedTime = DateTime.Now, Msg = ex.Message };
                        _dalKS2_RetailOrderStatusLog.InsertAsync(orderStatus);
                        Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", order.platformCode, ex.Message, ex.errorCode.ConvertToString()));
                    }
                }
                if (listOrder.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    _orderProcess.SaveAndClearRetailOrder(ref listOrder, guid);
                }
                if (orders.Count() < pageSize)
                {
                    break;
                }
            }
            _orderProcess.SaveAndClearRetailOrder(ref listOrder, guid);
            return total;
        }

        private YangTaoOrderInfo MapAsOrder(JToken jtOrder)
        {
            YangTaoOrderInfo order = new YangTaoOrderInfo();
            order.id = jtOrder["id"].ConvertToInt64();
            order.platformCode = jtOrder["platformCode"].ConvertToString();
            order.platformName = jtOrder["platformName"].ConvertToString();
            order.erpCode = jtOrder["erpCode"].ConvertToString();
            order.logisticsAddress = jtOrder["logisticsAddress"].ConvertToString();
            order.logisticsConsignee = jtOrder["logisticsConsignee"].ConvertToString();
            order.logisticsInfoAry = jtOrder["logisticsInfoAry"].ConvertToString();
            order.logisticsPhone = jtOrder["logisticsPhone"].ConvertToString();
            order.logisticsStatus = jtOrder["logisticsStatus"].ConvertToString();
            order.lackStatus = jtOrder["lackStatus"].ConvertToString();
            order.returnStatus = jtOrder["returnStatus"].ConvertToString();
            order.paidTime = ToTime(jtOrder["paidTime"]);
            order.platformCreate = ToTime(jtOrder["platformCreate"]);
            // The address comes as an object or as JSON text, as its name says.
            JToken address = jtOrder["logisticsAddressJson"];
            order.logisticsAddressJson = address == null || address.Type == JTokenType.Null ? new YangtaoAddressInfo()
                : address.Type == JTokenType.String ? JsonConvert.DeserializeObject<YangtaoAddressInfo>(address.ToString()) ?? new YangtaoAddressInfo()
                : address.ToObject<YangtaoAddressInfo>();
            order.DetailInfo = GetList(_apiClient.GetOrderDetail(order.id.ToString())).ToObject<List<YangTaoItemDetailInfo>>();
            return order;
        }

        // A time stamp (seconds or milliseconds) or a date text; none gives DateTime.MinValue.
        private static DateTime ToTime(JToken value)
        {
            if (value != null && value.Type == JTokenType.Integer)
            {
                return value.ToString().ConvertLongDateTime();
            }
            return value.ConvertToDateTime() ?? DateTime.MinValue;
        }

        // The reply is {success, code, message, data}; data is the list or holds it as "list".
        private static JToken GetList(string json)
        {
            JObject result = JsonConvert.DeserializeObject(json) as JObject;
            if (!result["success"].ConvertToBool())
            {
                throw new Exception(result["code"].ConvertToString() + ":" + result["message"].ConvertToString());
            }
            JToken data = result["data"];
            return (data is JArray ? data : data?["list"]) ?? new JArray();
        }
    }
}
