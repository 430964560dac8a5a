/*
 * Pushes the shipment details for one BeiDian order to the platform and records every attempt.
 * DeliverySend first maps the local logistics ID to the platform's carrier code. For split
 * shipments it builds a per-item goods list, then calls the shared ApiClient and turns an
 * error-bearing response into an exception via GetErrorMsg. Whatever the outcome, its finally
 * block writes an upload log row with the request fields, the success flag and either the raw
 * response or the exception text. Waybill sending does nothing, and whole-order single-package
 * delivery is refused with code -500.
 */
using System;
using System.Data;
using System.Linq;
using Kingshop.Entity;
using CommonExtend;
using Kingshop.IApi;

namespace Kingshop.Api.BeiDian
{
    public class Delivery : IDelivery
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private ApiClient _apiClient;
        public Delivery(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        public ApiResult DeliverySend(DeliveryInfo info)
        {
            var result = new ApiResult();
            // Code stays 1 only when the call succeeds; every failure path throws instead of
            // returning, so callers see errors as exceptions.
            result.Code = 1;

            #region 接口通讯

            string errorMsg = "";
            bool isSucceed = true;
            string jsonStr = "";
            string log = "";
            try
            {
                #region 获取平台物流编码

                // Looks for the carrier's platform code in the second table of the logistics
                // lookup, filtered to PlatformID 32; if no row matches, the local LogisticsID
                // itself is sent as the express code.
                var dtLogistic = new Dal.KS2_Logistics().SelectByID(info.LogisticsID).Tables[1];
                var drs = dtLogistic.Select("PlatformID=32");
                var logisticsCode = info.LogisticsID;
                if (drs.Length > 0)
                {
                    logisticsCode = drs[0]["PlatformCode"].ToString();
                }
                #endregion

                string orderCode = info.EOrderID;
                var expressCode = logisticsCode;
                string expressNo = info.ExpressNo;

                string goodsList = "";

                #region 分批发货

                var dtRetailOrderProcess = new Dal.KS2_RetailOrderProcess().GetDeliveryEOrderGoodsID(info.RetailOrderID, info.EOrderID);
                var isSetSplitDelivery = new Dal.KS2_Options().GetOptionsData("KS2_IsSetSplitDelivery");

                // Split delivery applies only when the KS2_IsSetSplitDelivery option is "1" or
                // "true" (any letter case) and the order carries a SplitRetailOrderID; otherwise
                // goodsList stays null and no goods list is sent.
                if ((isSetSplitDelivery == "1" || string.Compare(isSetSplitDelivery, "true", true) == 0) && !string.IsNullOrEmpty(info.SplitRetailOrderID))
                {
                    if (dtRetailOrderProcess.Rows.Count <= 0)
                    {
                        errorMsg = "没有可以发货的货品，请检查单据的货品状态！";
                        result.Code = -1;
                        result.Msg = errorMsg;
                        CommonExtend.Log.SaveLog(errorMsg);
                        // Thrown inside the try, so the catch logs it again and rethrows; the Code
                        // -1 and Msg set just above are never returned to the caller.
                        throw new Exception(errorMsg);
                    }
                    var arrayGoods = new Newtonsoft.Json.Linq.JArray();
                    foreach (DataRow item in dtRetailOrderProcess.Rows)
                    {
                        var itemGoods = new Newtonsoft.Json.Linq.JObject();
                        // Each row becomes {"outer_id": EOrderGoodsID, "num": Quantity}; two
                        // process rows yield a JSON array of two such objects.
                        itemGoods.Add(new Newtonsoft.Json.Linq.JProperty("outer_id", item["EOrderGoodsID"].ConvertToString()));
                        itemGoods.Add(new Newtonsoft.Json.Linq.JProperty("num", item["Quantity"].ConvertToInt()));
                        arrayGoods.Add(itemGoods);
                    }

                    goodsList = arrayGoods.ToString();
                }
                else
                {
                    goodsList = null;
                }
                #endregion

                jsonStr = _apiClient.Delivery(orderCode, expressCode, expressNo, goodsList);

                // Keeps the raw response: on success the upload log stores it as is, and on
                // failure the catch appends it after the exception text.
                log = jsonStr;

                #region 处理结果

                errorMsg = GetErrorMsg(jsonStr);

                if (!string.IsNullOrEmpty(errorMsg))
                {
                    isSucceed = false;
                    errorMsg = $"贝店发货接口失败[{info.EOrderID}],错误描述：{errorMsg},expressCode:{expressCode},express_no:{expressNo}";
                    throw new Exception(errorMsg);
                }

                #endregion
            }
            catch (Exception ex)
            {
                isSucceed = false;
                var response = log;
                // log is rebuilt as the exception text followed by the original response, and this
                // combined text is what the finally block stores.
                log = ex.ToString();
                log = log + "\n 返回数据:" + response;
                CommonExtend.Log.SaveLog("Beidian.DeliverySend", log);
                throw;
            }
            finally
            {
                // Runs after both success and rethrow, so every attempt leaves one upload log row;
                // isSucceed is false whenever an exception occurred.
                var loggedRequest = new {EOrderID = info.EOrderID, LogisticsID = info.LogisticsID, ExpressNo = info.ExpressNo};
                var uploadInfo = Newtonsoft.Json.JsonConvert.SerializeObject(loggedRequest);
                new Dal.KS2_Delivery().InsertOrderStatusUploadLog(info.EOrderID, isSucceed, uploadInfo, log);

            }

            #endregion


            return result;
        }

        /// <summary>
        /// Returns an empty string when "success" is truthy. Otherwise it prefers a non-blank
        /// "message", then err_code joined directly to err_msg when both exist, else a fixed text
        /// saying the failure came without details.
        /// </summary>
        private string GetErrorMsg(string Json)
        {
            string msg = "";
            var jObject = Newtonsoft.Json.JsonConvert.DeserializeObject(Json) as Newtonsoft.Json.Linq.JObject;
            if (jObject["success"] == null)
            {
                msg = "不包含结点“success”";
            }
            if (!CommonExtend.ConvertService.ConvertToBool(jObject["success"]))
            {
                if (jObject["message"] == null || string.IsNullOrWhiteSpace(CommonExtend.ConvertService.ConvertToString(jObject["message"])))
                {
                    if (jObject["err_code"] != null && jObject["err_msg"] != null)
                    {
                        msg = $"{CommonExtend.ConvertService.ConvertToString(jObject["err_code"])}{CommonExtend.ConvertService.ConvertToString(jObject["err_msg"])}";
                        return msg;
                    }
                    msg = "success返回失败，但没有返回失败信息";
                    return msg;
                }
                msg = CommonExtend.ConvertService.ConvertToString(jObject["message"]);
            }
            return msg;
        }

        public void WaybillSend(DeliveryInfo info)
        {
            // Returns immediately without any platform call for this platform.
            return;
        }

        public ApiResult WholeOrderDelivery(DeliveryInfo info)
        {
            // Always refused here: code -500 tells the caller that delivering the whole order in
            // one package is not supported.
            var apiResult = new ApiResult()
            {
                Code = -500,
                Msg = "不支持整单同一包裹发货",
            };
            return apiResult;
        }
    }
}
