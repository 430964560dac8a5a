/*
 * Confirms shipment of one retail order's goods to a remote order platform through a lazily
 * created ApiClient_V3 and logs every attempt. DeliverySend checks that the order exists, loads
 * its goods rows and maps the logistics ID to a platform express code. It then posts one JSON item
 * per goods row. Success requires matching top-level flag and code and no failed item under
 * "data". The finally block logs the outcome, request parameters and raw response whether the
 * method returns or throws.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Core;
using System;
using System.Collections.Generic;
using System.Data;

namespace Kingshop.Api.Yunji
{
    public class Delivery_V3 : IDelivery
    {
        private KSCustomerEx ksCustomer_ID;
        private ApiClient_V3 _apiClient;

        public Delivery_V3(KSCustomerEx ksCustomer_ID)
        {
            this.ksCustomer_ID = ksCustomer_ID;
        }
        /// <summary>
        /// Created on the first DeliverySend call and kept for the life of this instance.
        /// </summary>
        private ApiClient_V3 apiClient
        {
            get
            {
                if (_apiClient == null)
                {
                    _apiClient = new ApiClient_V3(this.ksCustomer_ID);
                }
                return _apiClient;
            }
        }
        public ApiResult DeliverySend(DeliveryInfo info)
        {
            KS2_Delivery dalKSDelivery = new KS2_Delivery();
            ApiResult result = new ApiResult();
            result.Code = 1;
            // Remains true unless a response is rejected or an exception is thrown.
            Boolean flag = true;
            // Left empty when the method fails before a response arrives, so the log entry then
            // holds no response text.
            string resultJson = "";
            try
            {
                // A missing order is thrown and rethrown by the catch block, so the caller sees an
                // exception whose message equals Msg.
                DataTable dtOrder = Tool.GetDataTable("KS2_RetailOrder", "RetailOrderID", info.RetailOrderID);
                if (dtOrder.Rows.Count == 0)
                {
                    result.Code = -1;
                    result.Msg = "找不到符合的订单";
                    throw new Exception("找不到符合的订单");
                }
                DataSet dsDelivery = dalKSDelivery.GetGoodsByRetailOrderIDAndEOrderID(info.RetailOrderID, info.EOrderID);
                if (dsDelivery.Tables[0].Rows.Count <= 0)
                {
                    result.Code = -1;
                    result.Msg = "找不到要发货的货品信息";
                    throw new Exception("找不到要发货的货品信息");
                }

                // The row with PlatformID 33 in Tables[1] supplies the express code. Without one,
                // LogisticsID itself is sent, e.g. no mapping row for ID 12 gives express_code
                // "12".
                DataTable dtLg = new KS2_Logistics().SelectByID(info.LogisticsID).Tables[1];
                DataRow[] dtLgs = dtLg.Select("PlatformID=33");
                string expressName = info.LogisticsID;
                if (dtLgs.Length > 0)
                {
                    expressName = dtLgs[0]["PlatformCode"].ToString();
                }

                List<object> Items = new List<object>();
                foreach (DataRow dr in dsDelivery.Tables[0].Rows)
                {
                    // All items share the order's express number and code, so every goods row
                    // ships under one tracking number.
                    Items.Add(new
                    {
                        trade_order_detail_id = ConvertService.ConvertToString(dr["EOrderGoodsID"]),
                        trade_order_detail_no = ConvertService.ConvertToString(dr["BarCode"]),
                        qty = ConvertService.ConvertToString(dr["Quantity"]),
                        express_no = info.ExpressNo,
                        express_code = expressName
                    });
                }

                string strRequestBody = JsonConvert.SerializeObject(new
                {
                    trade_order_no = info.EOrderID,
                    items = Items,
                });

                string strResult = apiClient.Delivery(strRequestBody);
                resultJson = strResult;
                JObject jobRes = JsonConvert.DeserializeObject(strResult) as JObject;
                // Both flag "success" and code "000" are needed; if "data" is then absent the
                // delivery counts as fully successful.
                if (ConvertService.ConvertToString(jobRes["flag"]) == "success" && ConvertService.ConvertToString(jobRes["code"]) == "000")
                {
                    string subErrmsg = "";
                    if (jobRes["data"] != null)
                    {
                        foreach (JToken jsk in jobRes["data"])
                        {
                            // Each failing item is appended, so the message lists every rejected
                            // detail ID, not just the first.
                            if (!ConvertService.ConvertToBool(jsk["is_success"]))
                            {
                                flag = false;
                                subErrmsg += "EOrderGoodsID:" + ConvertService.ConvertToString(jsk["trade_order_detail_id"]) + ",错误描述:" + ConvertService.ConvertToString(jsk["message"]) + "；";
                            }
                        }
                        if (!flag)
                        {
                            result.Code = -1;
                            result.Msg = string.Format("云集发货接口失败[{0}],expressName:{1},express_no:{2}",
                            info.EOrderID, expressName, info.ExpressNo) + "。" + subErrmsg;
                            // Returning from inside try still runs the finally block, which logs
                            // flag false, but no exception reaches the caller.
                            return result;
                        }
                    }
                }
                else
                {
                    flag = false;
                    string errMsg = string.Format("云集发货接口失败[{0}],错误描述：{1},expressName:{2},express_no:{3}"
                        , info.EOrderID, ConvertService.ConvertToString(jobRes["sub_message"]), expressName, info.ExpressNo);

                    result.Code = -1;
                    result.Msg = errMsg;

                    throw new Exception(errMsg);
                }
            }
            catch (Exception ex)
            {
                // Clearing flag here makes the log entry record failure for any exception,
                // including a non-object response that leaves jobRes null.
                result.Code = -1;
                result.Msg = ex.Message;
                flag = false;
                throw ex;
            }
            finally
            {
                var requestPar = new
                {
                    EOrderID = info.EOrderID,
                    LogisticsID = info.LogisticsID,
                    ExpressNo = info.ExpressNo
                };
                string strRequestPar = JsonConvert.SerializeObject(requestPar);

                new KS2_Delivery().InsertOrderStatusUploadLog(info.EOrderID, flag, strRequestPar, resultJson);
            }
            return result;
        }
        public void WaybillSend(DeliveryInfo info)
        { }
        public ApiResult WholeOrderDelivery(DeliveryInfo info)
        {
            ApiResult result = new ApiResult();
            // -500 marks an unsupported operation, apart from the -1 used for failed deliveries.
            result.Code = -500;
            result.Msg = "不支持整单同一包裹发货";
            return result;
        }
    }
}
