/*
 * Confirms shipment of one retail order's goods to a remote order platform and logs every attempt.
 * DeliverySend first checks that the order exists and loads the goods rows to ship. It then maps
 * the logistics ID to a platform express code and posts one JSON item per goods row through a
 * lazily created ApiClient. Success requires matching top-level flag and code and no failed item
 * in the results list. The finally block writes an upload log entry with the outcome, request
 * parameters and raw response, whether the method returns or throws.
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
    public class Delivery : IDelivery
    {
        private KSCustomerEx ksCustomer_ID;
        private ApiClient _apiClient;

        public Delivery(KSCustomerEx ksCustomer_ID)
        {
            this.ksCustomer_ID = ksCustomer_ID;
        }
        /// <summary>
        /// Created on first use and reused by later calls on the same instance, so constructing a
        /// Delivery opens no client.
        /// </summary>
        private ApiClient apiClient
        {
            get
            {
                if (_apiClient == null)
                {
                    _apiClient = new ApiClient(this.ksCustomer_ID);
                }
                return _apiClient;
            }
        }
        public ApiResult DeliverySend(DeliveryInfo info)
        {
            KS2_Delivery dalKSDelivery = new KS2_Delivery();
            ApiResult result = new ApiResult();
            result.Code = 1;
            // Starts true and is cleared by a rejected response or any exception.
            Boolean flag = true;
            string resultJson = "";
            try
            {
                // Throwing here passes through the catch block, which rethrows, so the caller gets
                // an exception carrying this message rather than the result object.
                DataTable dtOrder = Tool.GetDataTable("KS2_RetailOrder", "RetailOrderID", info.RetailOrderID);
                if (dtOrder.Rows.Count == 0)
                {
                    result.Code = -1;
                    result.Msg = "找不到符合的订单";
                    throw new Exception("找不到符合的订单");
                }
                // Tables[0] holds the goods rows for this order and platform order number; each
                // row becomes one item in the request.
                DataSet dsDelivery = dalKSDelivery.GetGoodsByRetailOrderIDAndEOrderID(info.RetailOrderID, info.EOrderID);
                if (dsDelivery.Tables[0].Rows.Count <= 0)
                {
                    result.Code = -1;
                    result.Msg = "找不到要发货的货品信息";
                    throw new Exception("找不到要发货的货品信息");
                }

                // Tables[1] holds the logistics mappings, and the row with PlatformID 33 supplies
                // the express code. Without such a row the raw LogisticsID is sent, e.g. a mapping
                // with PlatformCode ABC gives express_code ABC.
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
                    // Every item carries the same express number and code, and each value is sent
                    // as a string, so two goods rows give two items sharing one tracking number.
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
                    items =Items,
                });

                string strResult = apiClient.Delivery(strRequestBody);
                resultJson = strResult;
                JObject jobRes = JsonConvert.DeserializeObject(strResult) as JObject;
                // Top-level acceptance needs flag "success" and code "000" together; a missing
                // results list after that counts as full success.
                if (ConvertService.ConvertToString(jobRes["flag"]) == "success" && ConvertService.ConvertToString(jobRes["code"]) == "000")
                {
                    string subErrmsg = "";
                    if (jobRes["results"] != null)
                    {
                        foreach (JToken jsk in jobRes["results"])
                        {
                            // Failing items are collected rather than stopping at the first, e.g.
                            // two failures give two "EOrderGoodsID:…；" segments in the message.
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
                            // This return skips the catch, so the caller gets Code -1 without an
                            // exception, while the finally block still logs flag false.
                            return result;
                        }
                    }
                }
                else
                {
                    flag = false;
                    string errMsg = string.Format("云集发货接口失败[{0}],错误描述：{1},expressName:{2},express_no:{3}"
                        , info.EOrderID, ConvertService.ConvertToString(jobRes["message"]), expressName, info.ExpressNo);

                    result.Code = -1;
                    result.Msg = errMsg;

                    // A rejected top-level response is thrown, so it reaches the caller as an
                    // exception, unlike per-item failures.
                    throw new Exception(errMsg);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a response that does not parse as a JSON object, marks
                // the log entry as failed before rethrowing.
                result.Code = -1;
                result.Msg = ex.Message;
                flag = false;
                throw ex;
            }
            finally
            {
                // Only these three input fields are logged, not the request body sent to the API.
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
            result.Code = -500;
            result.Msg = "不支持整单同一包裹发货";
            return result;
        }
    }
}
