/*
 * Sends shipment notices for one shop to Mogujie. DeliverySend maps the internal logistics id to
 * the platform's courier code, calls ApiClient.Delivery for the whole order, and turns any error
 * in the JSON reply into an exception. Every attempt, successful or not, is written to the
 * order-status upload log with a request summary and the raw reply. Whole-order single-package
 * delivery is reported back as unsupported.
 */
using System;
using System.Data;
using System.Linq;
using Kingshop.Entity;
using Kingshop.Dal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Kingshop.IApi;
using CommonExtend;

namespace Kingshop.Api.Mogujie
{
    public class Delivery : IDelivery
    {
        public Delivery(KSCustomerEx ksCustomer_ID)
        {
            this.ksCustomer_ID = ksCustomer_ID;
        }

        private KSCustomerEx ksCustomer_ID;

        private ApiClient _apiClient;

        /// <summary>
        /// Creates the ApiClient on first use and reuses it for later calls on this instance.
        /// </summary>
        private ApiClient apiClient
        {
            get
            {
                if (_apiClient == null)
                {
                    _apiClient = new ApiClient(ksCustomer_ID);
                }
                return _apiClient;
            }
        }

        public ApiResult DeliverySend(DeliveryInfo info)
        {
            ApiResult apiResult = new ApiResult();
            apiResult.Code = 1;
            string outerMessage = "";
            string Data = "";
            string ErrorMessage = "";
            bool IsSuccess = false;
            try
            {
                var ksLogistics = new KS2_Logistics();

                // Reads table index 1 of the logistics record, so the data layer's result must
                // hold at least two tables; rows whose PlatformID is 26 carry the code to send.
                DataSet dataSet = ksLogistics.SelectByID(info.LogisticsID);
                DataTable dt = dataSet.Tables[1];
                DataRow[] drs = dt.Select("PlatformID=26");
                // With no matching row, the internal logistics id itself, lowercased, is sent as
                // the courier code.
                string expressCode = info.LogisticsID.ToLower();
                if (drs.Length > 0)
                {
                    expressCode = drs[0]["PlatformCode"].ToString().ToLower();
                }

                string EOrderID = info.EOrderID;
                string expressName = expressCode;
                string express_no = info.ExpressNo;
                // Always sends a non-split shipment addressed by main order id, so no child order
                // ids are passed.
                Data = apiClient.Delivery(EOrderID, expressName, express_no, false, null);
                ErrorMessage = GetErrorMsg(Data);
                // A non-empty message from GetErrorMsg becomes an exception that carries the order
                // id, courier code and tracking number.
                if (!string.IsNullOrEmpty(ErrorMessage))
                {
                    IsSuccess = false;
                    string msg = $"蘑菇街发货接口失败[{info.EOrderID}],错误描述：{ErrorMessage},expressName:{expressName},express_no:{express_no}";
                    throw new Exception(msg);
                }

                IsSuccess = true;

            }
            catch (Exception ex)
            {
                // The result is updated but the exception is rethrown, so callers get an ApiResult
                // back only on success and must catch failures themselves.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                throw ex;
            }
            finally
            {
                object loggedRequest = new
                {
                    info.EOrderID,
                    info.LogisticsID,
                    info.ExpressNo
                };
                outerMessage = JsonConvert.SerializeObject(loggedRequest);
                // Runs on both paths; IsSuccess stays false, and Data stays empty if the API call
                // itself threw.
                new Kingshop.Dal.KS2_Delivery().InsertOrderStatusUploadLog(info.EOrderID, IsSuccess, outerMessage, Data);
            }
            return apiResult;
        }


        public void WaybillSend(DeliveryInfo info)
        {


        }

        public ApiResult WholeOrderDelivery(DeliveryInfo info)
        {
            // Code -500 tells the caller this delivery mode is not offered for this platform.
            ApiResult apiResult = new ApiResult()
            {
                Code = -500,
                Msg = "不支持整单同一包裹发货"
            };
            return apiResult;

        }


        /// <summary>
        /// 返回字符串格式为“” 说明调用成功
        /// </summary>
        /// <param name="orderstr"></param>
        /// <returns></returns>
        ///  {
        ///    "result": {
        ///        "data": {
        ///        "hasShipSuccess": "false/true"
        ///        },
        ///        "errors": [{
        ///        "code": 43024,
        ///        "msg": "快递公司不能为空"
        ///        }]
        ///    },
        ///    "status": {
        ///        "code": "0000000",
        ///        "msg": "处理成功"
        ///    }
        ///}
        private string GetErrorMsg(string Json)
        {
            //判断是否有错误信息
            string strErrorMsg = "";//返回的错误信息
            JObject JsonO = JsonConvert.DeserializeObject(Json) as JObject;
            // Checks run in order: a missing result node, a missing status node, any status code
            // other than "0000000", and finally an explicit false hasShipSuccess.
            if (JsonO["result"] == null)
            {
                strErrorMsg = "不包含结点“result”";
                return strErrorMsg;
            }
            else if (JsonO["status"] == null)
            {
                strErrorMsg = "不包含结点“status”";
                return strErrorMsg;
            }
            else if (JsonO["status"]["code"].ConvertToString() != "0000000")
            {
                strErrorMsg = JsonO["status"]["code"].ConvertToString() + ":" + JsonO["status"]["msg"].ConvertToString();
                return strErrorMsg;
            }
            else
            {
                // A missing hasShipSuccess counts as success; only a value read as false is an
                // error, reported with the status code and message in front.
                if (JsonO["result"]["data"]["hasShipSuccess"] != null)
                {
                    if (JsonO["result"]["data"]["hasShipSuccess"].ConvertToBool() == false)
                    {
                        strErrorMsg = JsonO["status"]["code"].ConvertToString() + ":" + JsonO["status"]["msg"].ConvertToString() + " hasShipSuccess:" + JsonO["result"]["data"]["hasShipSuccess"];
                        return strErrorMsg;
                    }
                }
            }
            return strErrorMsg;
        }



    }
}
